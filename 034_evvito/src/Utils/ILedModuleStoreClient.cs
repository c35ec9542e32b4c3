/*
 * Exposes a LedModuleStoreApi from the REST client library through a single read-only property.
 */
using LedModuleStoreRestClient;

namespace evvito.Utils;

public interface ILedModuleStoreClient
{
    LedModuleStoreApi Api { get; }
}
