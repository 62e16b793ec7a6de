/*
 * Declares an empty message type with only a parameterless constructor.
 */
namespace HsMessageClient
{
    public class MessageStruct
    {
        public MessageStruct()
        {
        }
    }
}
