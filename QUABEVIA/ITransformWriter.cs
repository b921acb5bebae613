/*
 * Sink contract: Write takes per-computer values, Finish ends output.
 */
namespace QUABEVIA
{
    public interface ITransformWriter
    {
        void Write(long computerID, string value, bool isError, object arg);
        void Finish();
    }
}
