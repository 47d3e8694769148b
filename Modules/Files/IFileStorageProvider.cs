/*
 * Storage contract for file records: one async call adds a file and returns a record, another
 * reads its bytes back.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Oblatec.Core.DataAccess;
using Oblatec.Core.Services;

namespace Oblatec.Modules.Files
{
    public interface IFileStorageProvider
    {
        Task<Core.DataAccess.File> AddAsync(Core.DataAccess.File file);
        Task<byte[]> GetAsync(Core.DataAccess.File file);
    }
}
