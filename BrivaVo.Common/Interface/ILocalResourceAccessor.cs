namespace BrivaVo.Common.Interface
{
    /// <summary>
    /// Table-shaped local storage. Each call names a table and passes its columns as a ResourceList.
    /// </summary>
    public interface ILocalResourceAccessor
    {
        /// <summary>
        /// Creates the table when it is missing: the key columns, then the others.
        /// </summary>
        Task<bool> Initialize(string table, ResourceList keyList, ResourceList createList);
        /// <summary>
        /// Reads the rows whose columns equal the search list; an empty list reads every row.
        /// </summary>
        Task<List<ResourceList>> ReadData(string table, ResourceList searchList);
        Task<bool> CreateData(string table, ResourceList list);
        /// <summary>
        /// Sets the value list on the rows that match the key list.
        /// </summary>
        Task<bool> UpdateData(string table, ResourceList keyList, ResourceList valueList);
        Task<bool> DeleteData(string table, ResourceList keyList);
    }

    /// <summary>
    /// One row, or one set of columns with their values.
    /// </summary>
    public class ResourceList
    {
        public List<Resource> Data { get; set; } = new List<Resource>();

        public class Resource
        {
            public string Title { get; set; } = string.Empty;
            public string DataType { get; set; } = "TEXT";
            public object? Data { get; set; }
        }
    }
}
