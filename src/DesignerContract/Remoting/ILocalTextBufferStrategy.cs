/*
 * The edit-mode strategies that a host text buffer in this process may take; TextBuffer hands its
 * own strategies on through this interface.
 */
namespace Microsoft.VisualStudio.DesignTools.DesignerContract.Remoting
{
    public enum TextBufferStrategy
    {
        Unknown,
        Suspended,
        BatchText
    }

    public interface ILocalTextBufferStrategy
    {
        void PushNewStrategy(TextBufferStrategy strategy);
        void PopCurrentStrategy();
    }
}
