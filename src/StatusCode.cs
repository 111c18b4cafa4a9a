/*
 * The HTTP statuses the server sets, each valued as its numeric code for the int cast.
 */
namespace NetFluid
{
    internal enum StatusCode
    {
        OK = 200,
        NotModified = 304,
        NotFound = 404
    }
}
