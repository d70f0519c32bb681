namespace Cluster
{
    /// <summary>
    /// The capacity of a node or the demand of a vhost or application. PlacementSolver names the
    /// fields Cpu, Bandwidth and Storage; ClusterCommandProcessor names them Processor, Network
    /// and Disk.
    /// </summary>
    public struct ResourceLimits
    {
        public double Cpu;
        public uint Memory;
        public uint Storage;
        public ulong Bandwidth;
        public uint Connections;
        public uint Sessions;

        public double Processor { get => Cpu; set => Cpu = value; }
        public ulong Network { get => Bandwidth; set => Bandwidth = value; }
        public uint Disk { get => Storage; set => Storage = value; }

        public void Add(ResourceLimits other) => this = this + other;

        public void Subtract(ResourceLimits other)
        {
            Cpu -= other.Cpu;
            Memory -= other.Memory;
            Storage -= other.Storage;
            Bandwidth -= other.Bandwidth;
            Connections -= other.Connections;
            Sessions -= other.Sessions;
        }

        /// <summary>True when every field is at least the other's: the other fits.</summary>
        public bool Exceeds(ResourceLimits other) => Cpu >= other.Cpu && Memory >= other.Memory && Storage >= other.Storage && Bandwidth >= other.Bandwidth && Connections >= other.Connections && Sessions >= other.Sessions;

        public static ResourceLimits operator +(ResourceLimits a, ResourceLimits b) => new ResourceLimits { Cpu = a.Cpu + b.Cpu, Memory = a.Memory + b.Memory, Storage = a.Storage + b.Storage, Bandwidth = a.Bandwidth + b.Bandwidth, Connections = a.Connections + b.Connections, Sessions = a.Sessions + b.Sessions };
    }
}
