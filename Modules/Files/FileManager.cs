using System;
using System.Threading.Tasks;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Modules.Files
{
    /// <summary>
    /// Hands file content to a storage provider (the folder of the FileStorage setting unless
    /// another provider is given) and reads it back for a Core_File row.
    /// </summary>
    public class FileManager
    {
        private readonly OblatecDBContext _db;
        private readonly IFileStorageProvider _storage;

        public FileManager(OblatecDBContext db, OblatecSettings.FileStorageSettings fileStorage, IDataAccessManager dam)
        {
            _db = db;
            _storage = new FolderFileStorageProvider(fileStorage.Path);
        }

        /// <summary>Stores the content and fills ExternalID, ExternalSystem, ExternalURI, Size and MediaType.</summary>
        public async Task AddToStorageAsync(File file, IFileStorageProvider storage)
        {
            file.Content ??= Array.Empty<byte>();
            await (storage ?? _storage).AddAsync(file);
            file.Size = file.Content.Length;
            file.MediaType ??= "application/octet-stream";
        }

        /// <summary>The stored bytes of file <paramref name="id"/>; null when there is no such row.</summary>
        public async Task<byte[]> GetContentAsync(string id)
        {
            var file = await _db.Files.FindAsync(id);
            return file == null ? null : await _storage.GetAsync(file);
        }
    }

    /// <summary>Keeps each file's content in one folder, under a generated name that becomes its ExternalID.</summary>
    public class FolderFileStorageProvider : IFileStorageProvider
    {
        public const string SYSTEM = "FileStorage";
        private readonly string _folder;

        public FolderFileStorageProvider(string folder)
        {
            _folder = System.IO.Path.GetFullPath(folder);
        }

        public async Task<File> AddAsync(File file)
        {
            System.IO.Directory.CreateDirectory(_folder);
            file.ExternalID = Guid.NewGuid().ToString("N");
            file.ExternalSystem = SYSTEM;
            var path = System.IO.Path.Combine(_folder, file.ExternalID);
            file.ExternalURI = new Uri(path).AbsoluteUri;
            await System.IO.File.WriteAllBytesAsync(path, file.Content);
            return file;
        }

        public Task<byte[]> GetAsync(File file) =>
            System.IO.File.ReadAllBytesAsync(System.IO.Path.Combine(_folder, file.ExternalID));
    }
}
