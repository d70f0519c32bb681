/*
 * Keeps a fixed number of slots holding disposable resources, which a factory creates lazily, and
 * hands them to a caller's predicate in round-robin order starting at a shared cursor. A first
 * pass tries slots one at a time and stops at the first success. A second pass runs the predicate
 * on every slot in parallel and retries until one succeeds. After a success the cursor moves to
 * the slot after the winner. One lock guards the list, the size and the cursor, while factory
 * calls and disposal run outside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
namespace Monitoring
{
class ResourcePool<T>:IDisposable where T:class,IDisposable
{
    private object sync;
    private List<T> items;
    private Func<T> factory;
    /// <summary>
    /// When null, Resize ranks occupied slots as 1 and empty slots as 0, so empty slots are dropped
    /// first.
    /// </summary>
    private Func<T,int> scorer=null;
    private int size;
    /// <summary>
    /// Slot where the next walk starts; it is -1 after disposal or when the size is zero.
    /// </summary>
    private int current;
    public int Size
    {
        get { return size; }
        set { this.Resize(value); }
    }
    public int Current
    {
        get { return current; }
    }
    public ResourcePool(int size,Func<T> factory,Func<T,int> scorer=null)
    {
        sync=new Object();
        if (factory==null) throw(new ArgumentNullException("factory"));
        this.factory=factory;
        this.scorer=scorer;
        // Going through Resize fills the list with empty slots and clamps the cursor.
        this.Size=size;
    }
    ~ResourcePool()
    {
        this.Dispose2(false);
    }
    public void Dispose()
    {
        this.Dispose2(true);
        GC.SuppressFinalize(this);
    }
    protected virtual void Dispose2(bool disposing)
    {
        // Only an explicit Dispose releases items; the finalizer path passes false and touches
        // nothing. The list is detached under the lock but disposed after it, so item Dispose
        // calls never run while holding sync.
        if (disposing) {
            List<T> released=null;
            lock (sync) {
                if (items!=null) {
                    released=items;
                    items=null;
                }
                size=0;
                current=-1;
            }
            if (released!=null) foreach (var item in released) if (item!=null) item.Dispose();
        }
    }
    private void Resize(int newSize)
    {
        List<T> removed=new List<T>();
        lock (sync) {
            if (items==null) items=new List<T>();
            while (items.Count<newSize) items.Add(default(T));
            // Shrinking keeps the highest-scored newSize slots. Example: [A, null, B] with newSize
            // 2 and no scorer gives scores 1, 0, 1, so the null slot is the one removed.
            if (items.Count>newSize) {
                List<Tuple<T,int,int>> ranked=new List<Tuple<T,int,int>>();
                int position=0;
                foreach (var item in items) ranked.Add(new Tuple<T,int,int>(item,position++,  scorer==null ? (item==null ? 0 : 1) : scorer(item) ));
                ranked.Sort((x,y)=>x.Item3.CompareTo(y.Item3));
                // This drops the kept entries from ranked, leaving only the ones to discard.
                ranked.RemoveRange(items.Count-newSize,newSize);
                // Descending positions let each RemoveAt run without shifting the positions of
                // entries still to be removed.
                ranked.Sort((x,y)=>y.Item2.CompareTo(x.Item2));
                foreach (var entry in ranked) {
                    if (entry.Item1!=null) removed.Add(entry.Item1);
                    items.RemoveAt(entry.Item2);
                }
            }
            size=newSize;
            if (!(current<size)) current=size-1;
            Trace.Assert(items.Count==newSize);
        }
        // Removed resources are disposed outside the lock.
        foreach (var item in removed) item.Dispose();
    }
    private bool NextIndex(ref int index)
    {
        lock (sync) {
            // Starting from -1, the walk visits each slot once from current and ends when it wraps
            // back to current.
            if (index== -1) {
                index=current;
                return this.Size>0;
            } else {
                index=index+1;
                if (!(index<this.Size)) index=0;
                return index!=current;
            }
        }
    }
    private T Acquire(ref int index)
    {
        T created=default(T);
        T result=default(T);
        while (true) {
            lock (sync) {
                if (index<0) index=0;
                else if (!(index<size)) index=size-1;
                // A disposed pool yields null.
                if (items==null) break;
                var existing=items[index];
                if (existing==null && created!=null) {
                    existing=created;
                    created=default(T);
                    items[index]=existing;
                }
                if (existing!=null) {
                    result=existing;
                    break;
                }
            }
            Trace.Assert(created==null);
            // The factory runs outside the lock; if another caller filled the slot meanwhile, the
            // new resource is disposed below.
            created=factory();
        }
        if (created!=null) created.Dispose();
        return result;
    }
    private void Advance(int index)
    {
        lock (sync) {
            if (index>=0 && index<size) {
                index++;
                if (!(index<size)) index=0;
                // Moving the cursor past the winner makes the next walk begin at the following
                // slot.
                current=index;
            }
        }
    }
    public bool Process(Func<T,int,bool,bool> predicate)
    {
        // This blocks the calling thread on each pass.
        if (this.ProcessFirstAsync(predicate).Result) return true;
        return this.ProcessSecondAsync(predicate).Result;
    }
    public async Task<bool> ProcessAsync(Func<T,int,bool,bool> predicate)
    {
        if (await this.ProcessFirstAsync(predicate)) return true;
        return await this.ProcessSecondAsync(predicate);
    }
    public async Task<bool> ProcessFirstAsync(Func<T,int,bool,bool> predicate)
    {
        int index=-1;
        while (this.NextIndex(ref index)) {
            var item=this.Acquire(ref index);
            // False as the third argument marks the sequential pass.
            if ((await Task.Run(()=>predicate(item,index,false)))) {
                this.Advance(index);
                return true;
            }
        }
        return false;
    }
    public async Task<bool> ProcessSecondAsync(Func<T,int,bool,bool> predicate)
    {
        int selected=-1;
        // Retries every 100 ms until some connection succeeds. Returns false once the pool has no
        // slots to walk.
        while (true) {
            List<Tuple<int,Task<bool>>> tasks=new List<Tuple<int,Task<bool>>>();
            Exception error=null;
            bool found=false;
            int index=-1;
            while (this.NextIndex(ref index)) {
                var item=this.Acquire(ref index);
                // The copy is needed because NextIndex changes index by ref before the task reads
                // it.
                var snapshot=new {item=item,index=index};
                var task=Task.Run(()=>predicate(snapshot.item,snapshot.index,true));
                tasks.Add(new Tuple<int,Task<bool>>(index,task));
            }
            if (tasks.Count==0) return false;
            foreach (var entry in tasks) {
                var task=entry.Item2;
                bool result=false;
                try {
                    result=await task;
                } catch(Exception ex) {
                    error=error ?? ex;
                }
                // A faulted task also sets Exception, so it is skipped after its error is
                // recorded.
                AggregateException faults=task.Exception;
                if (faults!=null) {
                    error=error ?? faults;
                    Trace.Assert(task.IsFaulted);
                    continue;
                }
                if (!(result)) continue;
                // The first success in walk order wins, even if a later slot also succeeded.
                if (found) continue;
                selected=entry.Item1;
                found=true;
            }
            Trace.Assert(error==null);
            if (!(found)) {
                // The thread blocks during the wait.
                Thread.Sleep(100);
                continue;
            }
            this.Advance(selected);
            return true;
        }
    }
}
}
