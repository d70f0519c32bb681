namespace Cluster
{
    /// <summary>
    /// One row of the global-setting catalogue (ClusterManager.DefaultConverters): key, type,
    /// default and the features and editions it belongs to.
    /// </summary>
    public class ConfigSetting
    {
        public string Key { get; init; }
        public string Name { get; init; }
        public string Category { get; init; }
        public string DataType { get; init; }
        public string DefaultValue { get; init; }
        public string Features { get; init; }
        public string Component { get; init; }
        public string Description { get; init; }
        public string Editions { get; init; }
        public bool Advanced { get; init; }
        public string but => Key;
        public string buu => Name;
        public string E => Component;
    }
}
