/*
 * Names the eight cache status codes a content delivery network reports for a request, each pinned
 * to a fixed integer from 0 through 7 so stored or cast values keep their meaning even if members
 * are reordered. The comments pair each code with the timing measure that applies to it, either a
 * form of TTL or land, and some add which hop, Edge or Midgress, that measure covers.
 */
namespace Calnevel.Downloader.Business.Observer
{
    // Cache is populated from the edge server cache 
    // The object had been successfully delivered before, and isn't expired, so the edge 
    // server delivered the object directly from its cache.
    // Response to user is TTL.
    public enum AkamaiCacheResponse
    {
        /// <summary>
        /// Being zero, TCP_HIT is also the value of default(AkamaiCacheResponse) and of any field
        /// or array element of this type that is never assigned, so by value alone an edge hit
        /// cannot be told apart from no status at all. The values run without gaps from 0 to 7, so
        /// Enum.IsDefined or a range check of 0 through 7 tells whether an integer names a member;
        /// any other integer still casts to this type without error but matches no member.
        /// </summary>
        TCP_HIT = 0,

        // Cache is populated from the parent region or origin. 
        // Determines whether a requested object is available
        // in cache and, if so, delivers the object 
        // to the client or sends a Refresh Hit. A 
        // status code of TCP_MISS indicates that the object is 
        // fetched from the origin server.
        // Response: land
        TCP_MISS = 1,

        // The client forced a revalidation check of the cached object
        // A client can force the Akamai network to re-validate an
        // object by issuing a Cache-Control: no-cache message. 
        // Response: TTL since query start
        TCP_REFRESH_HIT = 2,

        // The object did not exist in cache and a cache miss had to be journaled. 
        // Subsequently, Akamai gateway cache was probed and turned 
        // out to be either fresh or not modified. Instead of delivering to 
        // client from gateway, edge server delivers the object to the client from 
        // its cache. Since gateway does not have data in it, land will be zero. 
        // This type of request will also be considered a cache miss 
        // for the purpose of offload calculation.
        // Response: TTL since journal
        TCP_REFRESH_MISS = 3,

        // An attempt to revalidate with the parent failed. 
        // Object is sent from the edge-cache
        // Response: TTL since journal
        TCP_REFRESH_FAIL_HIT = 4, // Edge>Midgress
        // Response: land

        // Cache validation hit; for example, an HTTP if-modified-since 
        // request hit that did not require resending the object. 
        // Future requests may get TCP_MISS. 
        // Response: TTL since journal
        TCP_IMS_HIT = 5, // Edge>Midgress
        // Response: land

        // Denotes previously cached HTTP 404 responses. 
        // Denotes a cache hit with HTTP error status codes 305, 401, or 407, or 
        // HTTP 404(file not found), or 410 (file gone) which the client received 
        // from the server. For the purpose of the 404 status code, 
        // a cache hit implies that the cache delivered the error message 
        // to the user, whereas a cache miss implies 
        // that the error message was fetched from the origin server.
        // Response: TTL since journal
        TCP_NEGATIVE_HIT = 6,
        // Response: land

        // The object is cached in the memory and is 
        // delivered from the memory, representing the fastest 
        // possible response from the network.
        // Response: max(TTL since query start, delivery from edge)
        TCP_MEM_HIT = 7
    }
}
