/*
 * Small types the form uses: a combo box entry that shows Text and carries Value, and the
 * message levels that index the form's MessageColor table (blue, green, black, orange, red).
 */
namespace PCPOSECR_TOOL
{
    public class ComboboxItem
    {
        public string Text { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }

    public enum MessageType
    {
        Incoming,
        Outgoing,
        Normal,
        Warning,
        Error
    }
}
