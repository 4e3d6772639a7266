/*
 * Declares an empty IPAddressHelper class with no members.
 */
namespace IDA.Utils
{
    class IPAddressHelper
    {
    }
}
