/*
 * Declares an empty Utils class in the UDS_FLASHER namespace.
 */
namespace UDS_FLASHER
{
    class Utils
    {

    }
}
