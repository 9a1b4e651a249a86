/*
 * Stores bytes: Put returns a string, and Has and Get take a key named sha256.
 */
namespace Zensaren.Platform.Cde.References;

public interface IReferenceFiles
{
    string Put(byte[] bytes);
    bool Has(string sha256);
    byte[]? Get(string sha256);
}
