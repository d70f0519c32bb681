/*
 * BlockReader reads runs of sectors from either a BlockDevice or a FileStream into one unmanaged,
 * page-aligned buffer and returns pointers into it. A request that falls inside the last loaded
 * run is served without reading again. A pointer from Fetch stays valid only until a later Fetch
 * misses that run, since the buffer is then overwritten or freed. The remaining classes are plain
 * data holders: a Database maps Guids to Groups and Tables, a Table lists Records, and an Entry
 * refers to both a Group and a Record.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace App.Net
{
   class BlockReader : IDisposable
   {
      BlockDevice device;  //disk
      FileStream file; //partition
      uint sectorSize;      //size of one sector
      ulong bufferStart;     //start of current sector
      IntPtr buffer;    //pointer to current buffer
      IntPtr allocation;   //pointer allocated by us
      uint bufferSectors; //size of buffer in sectors
      public uint BlockSize()
      {
         return sectorSize;
      }
      public BlockReader(BlockDevice d, uint sectorSize)
      {
         device = d; this.sectorSize = sectorSize;
         buffer = IntPtr.Zero; 
         allocation = IntPtr.Zero;
      }
      public BlockReader(System.IO.FileStream p, uint sectorSize)
      {
         file = p; this.sectorSize = sectorSize;
         buffer = IntPtr.Zero; 
         allocation = IntPtr.Zero;
      }
      /// <summary>
      /// The fields are cleared after freeing, so a second Dispose does nothing.
      /// </summary>
      public void Dispose()
      {
         if (buffer != IntPtr.Zero)
         {
            Marshal.FreeHGlobal(allocation);
            allocation = IntPtr.Zero;
            buffer = IntPtr.Zero;
         }
      }
      public IntPtr Fetch(ulong lba, uint nsectors)
      {
         // This is a cache hit on the loaded run. For example, with bufferStart 100 and 8 sectors
         // loaded, lba 102 for 4 sectors ends at 106, which is within 108. The call returns buffer
         // plus 2 sectors.
         if (lba >= bufferStart && lba + nsectors <= bufferStart + bufferSectors)
            return IntPtr.Add(buffer, (int)((lba - bufferStart) * sectorSize));
         // The buffer is reallocated, to exactly the requested size, when the request exceeds the
         // last loaded run; a smaller request reuses the buffer and overwrites what it held.
         if (nsectors > bufferSectors)
         {
            if (allocation != IntPtr.Zero)
               Marshal.FreeHGlobal(allocation);
            allocation = IntPtr.Zero;
            buffer = IntPtr.Zero;
            bufferSectors = 0;
            // One extra page is allocated so the start can be moved up to a page boundary. For
            // example, with 4096-byte pages and an allocation at offset 100, the buffer advances
            // 3996 bytes and the requested bytes still fit.
            int altitude = (int)(nsectors * sectorSize) + Environment.SystemPageSize;
            allocation = Marshal.AllocHGlobal(altitude);
            bufferSectors = nsectors;
            buffer = allocation;
            int offset = (int)(allocation.ToInt64() % Environment.SystemPageSize);
            if (offset > 0)
               buffer = IntPtr.Add(buffer, Environment.SystemPageSize - offset);
         }
         // The old run is marked as not loaded before reading, so a read that throws leaves no
         // stale run to be served as a hit.
         bufferSectors = 0;
         if (device != null)
         {
            device.ReadAt(lba * sectorSize, (int)(nsectors * sectorSize), buffer);
         }
         else if (file != null)
         {
            // The stream reads from its current position, so the seek must come first.
            file.Seek((long)lba * sectorSize, SeekOrigin.Begin);
            // The stream fills a managed array, which is then copied into the unmanaged buffer so
            // that both sources return the same kind of pointer.
            byte[] data = new byte[nsectors * sectorSize];
            file.ReadExactly(data, 0, data.Length);
            Marshal.Copy(data, 0, buffer, data.Length);
         }
         bufferStart = lba;
         bufferSectors = nsectors;
         return buffer;
      }
   }
   public class Group
   {
      public Guid Id;
      public string Name;
      public List<Entry> Entries;
      public Group()
      {
         Entries = new List<Entry>();
      }
   }
   public class Entry
   {
      public Group Group;
      public ulong Offset;
      public ulong Length;
      public Record Record;
   }
   public class Record
   {
      public Table Table;
      public ulong Offset;
      public ulong Length;
      public Index Index;
      public List<Entry> Entries;
      public ulong Capacity;
      public Record()
      {
         Entries = new List<Entry>();
      }
   }
   public class Table
   {
      public Guid Id;
      public List<Record> Records;
      public ulong Revision;
      public string Title;
      public Table()
      {
         Records = new List<Record>();
      }
   }
   public class Database
   {
      public Guid Id;
      public string Label;
      public Dictionary<Guid, Group> Groups;
      public Dictionary<Guid, Table> Tables;
      public Database()
      {
         Groups = new Dictionary<Guid, Group>();
         Tables = new Dictionary<Guid, Table>();
      }
   }
}
