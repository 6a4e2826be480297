// Stand-in for DotRas.RasHandle (the handle of one RAS connection returned by a dial). Here it
// is an opaque object; two handles are the same connection when they are the same object.
namespace DotRas
{
    public sealed class RasHandle
    {
        internal RasHandle()
        {
        }
    }
}
