/*
 * Finds the code file that belongs to a markup document in a host project.
 * DefaultCodeBehindResolver tries three searches in order and stops at the first hit: the document
 * path with each preferred extension appended, the document's project children of the project's
 * code document type, and then a root .xaml name probed in each directory from the document's
 * folder up to the project root. A found item is returned as the DeclarationItem, with
 * ImplementationItem left null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.VisualStudio.DesignTools.DesignerContract;
using Microsoft.VisualStudio.DesignTools.Utility.IO;

namespace Microsoft.VisualStudio.DesignTools.XamlDesignerHost.Code
{
    using DC = Microsoft.VisualStudio.DesignTools.DesignerContract;

    public class CodeBehindInfo
    {
        internal CodeBehindInfo(DC.IHostSourceItem declarationItem, DC.IHostSourceItem implementationItem)
        {
            this.DeclarationItem = declarationItem;
            this.ImplementationItem = implementationItem;
        }

        public DC.IHostSourceItem DeclarationItem { get; private set; }
        public DC.IHostSourceItem ImplementationItem { get; private set; }
    }

    public abstract class CodeBehindResolver
    {
        public abstract CodeBehindInfo GetCodeBehindInfo(IHostSourceItem documentItem);

        public static CodeBehindResolver CreateDefault(IEnumerable<string> preferredFileExtensions)
        {
            return new DefaultCodeBehindResolver(preferredFileExtensions);
        }

        /// <summary>
        /// Lists directories from the start upward and stops after the root, e.g. C:\p\Views\Sub
        /// with root C:\p gives C:\p\Views\Sub, C:\p\Views, C:\p; if the root is never reached, the
        /// walk continues until the path is empty.
        /// </summary>
        protected static IEnumerable<string> GenerateRootDirectories(string path, string root)
        {
            var result = new List<string>();

            if (!PathHelperBase.IsDirectory(path))
                path = PathHelper.GetDirectoryNameOrRoot(path);

            while (!String.IsNullOrEmpty(path))
            {
                result.Add(path);

                if (PathHelperBase.ArePathsEquivalent(path, root))
                    break;

                path = PathHelperBase.GetParentDirectory(path);
            }

            return result;
        }

        /// <summary>
        /// Keeps the name up to its first dot, e.g. Page.Desktop.xaml and Page.xaml.cs both give
        /// Page.xaml; a name with no dot, or one starting with a dot, is kept whole.
        /// </summary>
        protected static string FindRootXamlFileName(string filePath)
        {
            var name = Path.GetFileName(filePath);
            var dotIndex = name.IndexOf('.');
            if (dotIndex > 0)
            {
                name = name.Substring(0, dotIndex);
            }
            return name + ".xaml";
        }   
    }

    internal class DefaultCodeBehindResolver : CodeBehindResolver
    {
        private readonly IEnumerable<string> preferredFileExtensions;

        internal DefaultCodeBehindResolver(IEnumerable<string> preferredFileExtensions)
        {
            // A null list becomes empty, so FindCodeBehindFile then finds nothing and only the
            // hierarchy search can succeed.
            this.preferredFileExtensions = preferredFileExtensions ?? Enumerable.Empty<string>();
        }

        public override CodeBehindInfo GetCodeBehindInfo(IHostSourceItem documentItem)
        {
            // Each search runs only if the previous one returned null.
            var implItem = FindCodeBehindFile(documentItem.Path, documentItem.Project)
                ?? FindCodeBehindFileAsHierarchyChild(documentItem)
                ?? FindCodeBehindFileInCommonParent(documentItem);

            if (implItem != null)
                return new CodeBehindInfo(implItem, implementationItem: null);

            return null;
        }

        private IHostSourceItem FindCodeBehindFileAsHierarchyChild(IHostSourceItem documentItem)
        {
            var codeFileExtension = documentItem.Project.CodeDocumentTypeIdentifier;

            foreach(var child in documentItem.Children)
            {
                // Compared without regard to case; the first matching child wins.
                if (child.DocumentTypeIdentifier.Equals(codeFileExtension, StringComparison.OrdinalIgnoreCase))
                    return child;
            }

            return null;
        }

        private IHostSourceItem FindCodeBehindFileInCommonParent(IHostSourceItem documentItem)
        {
            var xamlFileName = FindRootXamlFileName(documentItem.Path);

            // Probe up the directory tree until we get to the project root and see if we can locate a
            // code behind file
            var rootDirectories = GenerateRootDirectories(Path.GetDirectoryName(documentItem.Path), documentItem.Project.ProjectRoot);

            foreach (var rootPath in rootDirectories)
            {
                var xamlFile = Path.Combine(rootPath, xamlFileName);
                var implItem = FindCodeBehindFile(xamlFile, documentItem.Project);
                if (implItem != null)
                    return implItem;
            }

            return null;
        }

        private IHostSourceItem FindCodeBehindFile(string xamlFilePath, IHostProject project)
        {
            // The list order sets the priority, e.g. Page.xaml with .cs probes Page.xaml.cs before
            // any later extension.
            foreach (string ext in this.preferredFileExtensions)
            {
                string codeFilePath = xamlFilePath + ext;

                IHostSourceItem codeItem = project.FindItem(codeFilePath);
                if (codeItem != null)
                    return codeItem;
            }

            return null;
        }
    }
}
