/*
 * Installer engine tests. A relative install path is refused with a fixed message before any
 * copying. The desktop shortcut flag counts only when the marker file's Product line names this
 * product.
 */
using Zalderen.MultiAccounts.Setup;

namespace RelayDesk.Tests;

public class InstallEngineTests
{
    [Fact]
    public void FolderThatIsNotOnThisPcIsRefusedBeforeAnythingIsCopied()
    {
        var error = Assert.Throws<InvalidOperationException>(() =>
            new InstallEngine().Install("relative/folder", desktopShortcut: false, new Progress<(int, string)>()));
        Assert.Equal("Choose an installation folder on this PC.", error.Message);
    }

    [Fact]
    public void DesktopShortcutChoiceIsReadFromTheProductMarkerOnly()
    {
        using var folder = new TestFolder();
        // With no marker file, or with a marker for another product, the result is false even
        // though DesktopShortcut=1.
        Assert.False(InstallEngine.WasDesktopShortcutInstalled(folder.Path));
        File.WriteAllText(Path.Combine(folder.Path, "zalderen-install.ini"), "[Setup]\r\nProduct=OtherProduct\r\nDesktopShortcut=1\r\n");
        Assert.False(InstallEngine.WasDesktopShortcutInstalled(folder.Path));
        File.WriteAllText(Path.Combine(folder.Path, "zalderen-install.ini"), "[Setup]\r\nProduct=ZALDERENMultiAccounts\r\nDesktopShortcut=1\r\n");
        Assert.True(InstallEngine.WasDesktopShortcutInstalled(folder.Path));
    }
}
