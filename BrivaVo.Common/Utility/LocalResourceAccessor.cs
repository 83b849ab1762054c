using BrivaVo.Common.Interface;

namespace BrivaVo.Common.Utility
{
    /// <summary>
    /// What every local accessor shares: the folder and file it keeps its data in.
    /// </summary>
    public abstract class LocalResourceAccessor : ILocalResourceAccessor
    {
        protected string FolderPath { get; }
        protected string FilePath { get; }

        protected LocalResourceAccessor(string folderPath, string fileName)
        {
            FolderPath = folderPath;
            FilePath = Path.Combine(folderPath, fileName);
            // The folder is made at construction, so subclasses can open FilePath without checking
            // it; an existing folder is left as it is.
            Directory.CreateDirectory(folderPath);
        }

        public abstract Task<bool> Initialize(string table, ResourceList keyList, ResourceList createList);
        public abstract Task<List<ResourceList>> ReadData(string table, ResourceList searchList);
        public abstract Task<bool> CreateData(string table, ResourceList list);
        public abstract Task<bool> UpdateData(string table, ResourceList keyList, ResourceList valueList);
        public abstract Task<bool> DeleteData(string table, ResourceList keyList);
    }
}
