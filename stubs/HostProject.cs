/*
 * Stand-in for the IDE host's project, which can't be had here: source items held in memory under
 * a root folder, found by their full path.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.DesignTools.DesignerContract;
using Microsoft.VisualStudio.DesignTools.Utility.IO;

namespace Stubs
{
    public sealed class HostProject(string projectRoot, string codeDocumentTypeIdentifier) : IHostProject
    {
        readonly List<HostSourceItem> items = new();

        public string ProjectRoot => projectRoot;
        public string CodeDocumentTypeIdentifier => codeDocumentTypeIdentifier;

        /// <summary>
        /// Adds an item, listed among the parent's children when a parent is given.
        /// </summary>
        public IHostSourceItem AddItem(string path, IHostSourceItem parent)
        {
            var item = new HostSourceItem(System.IO.Path.GetFullPath(path), this);
            this.items.Add(item);
            ((HostSourceItem)parent)?.ChildItems.Add(item);
            return item;
        }

        public IHostSourceItem FindItem(string path) => this.items.Find(item => PathHelperBase.ArePathsEquivalent(item.Path, path));
    }

    sealed class HostSourceItem(string path, IHostProject project) : IHostSourceItem
    {
        internal readonly List<IHostSourceItem> ChildItems = new();

        public string Path => path;
        public IHostProject Project => project;
        public IEnumerable<IHostSourceItem> Children => this.ChildItems;
        public string DocumentTypeIdentifier => System.IO.Path.GetExtension(path);
    }
}
