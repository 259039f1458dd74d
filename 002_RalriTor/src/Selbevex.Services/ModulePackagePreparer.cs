using System.Threading.Tasks;
using Selbevex.Core;

namespace RalriTor.Data
{
    /// <summary>
    /// Loads and prepares module packages.
    /// </summary>
    public interface IModulePackagePreparer
    {
        Task HydrateAsync();
        /// <summary>
        /// Keyed by a string blob key, while PrimeAsync takes a ModuleKey; the two identifiers are
        /// separate types.
        /// </summary>
        Task<byte[]> LoadAsync(string blobKey);
        Task PrimeAsync(byte[] package, ModuleKey key);
        Task FlushAsync();
    }
}
