/*
 * Callback pair a request uses to report its result or error, tagged with its key.
 */
namespace RalviTia.common
{
    public interface IResponse
    {
        void Success(string key, string result);
        void Failure(string key, string error);
    }
}
