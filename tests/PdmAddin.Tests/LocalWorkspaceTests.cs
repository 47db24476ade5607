/*
 * Checks that a file registered in one LocalWorkspace is found by path and by id and is visible to
 * a second instance. Version updates and removal made through either instance are seen by the
 * other, so instances share stored state rather than keeping their own.
 */
using System;
using System.IO;
using PdmAddin.Core;
using Xunit;

namespace PdmAddin.Tests
{
    public class LocalWorkspaceTests
    {
        [Fact]
        public void Register_FoundByPathAndId_SeenByAnotherInstance()
        {
            var workspace = new LocalWorkspace();
            Guid fileId = Guid.NewGuid(), projectId = Guid.NewGuid(), folderId = Guid.NewGuid();
            // Six hex characters of the file id keep the name distinct between runs, since
            // registrations outlive the instance.
            string name = "Деталь-" + fileId.ToString("N").Substring(0, 6) + ".m3d";
            string path = Path.Combine(workspace.GetProjectFolder(projectId), name);

            workspace.Register(fileId, projectId, folderId, name, path, 3);

            var byPath = workspace.FindByLocalPath(path);
            Assert.NotNull(byPath);
            Assert.Equal(fileId, byPath.FileId);
            Assert.Equal(3, workspace.FindByFileId(fileId).VersionNumber);
            Assert.Null(workspace.FindByLocalPath(path + ".other"));

            var other = new LocalWorkspace();
            var seen = other.FindByFileId(fileId);
            Assert.NotNull(seen);
            Assert.Equal(path, seen.LocalPath);
            Assert.Equal(folderId, seen.FolderId);
            // The upper-cased name still finds the entry, so lookup by file name ignores case.
            Assert.Equal(name, other.FindByFileName(name.ToUpperInvariant())?.FileName);

            other.SetVersionNumber(fileId, 4);
            Assert.Equal(4, workspace.FindByFileId(fileId).VersionNumber);
            workspace.RemoveByFileId(fileId);
            Assert.Null(other.FindByFileId(fileId));
        }
    }
}
