/*
 * The contract of the host's project and its source items, which CodeBehindResolver searches.
 */
using System.Collections.Generic;

namespace Microsoft.VisualStudio.DesignTools.DesignerContract
{
    public interface IHostSourceItem
    {
        string Path { get; }
        IHostProject Project { get; }
        IEnumerable<IHostSourceItem> Children { get; }
        string DocumentTypeIdentifier { get; }
    }

    public interface IHostProject
    {
        string CodeDocumentTypeIdentifier { get; }
        string ProjectRoot { get; }
        IHostSourceItem FindItem(string path);
    }
}
