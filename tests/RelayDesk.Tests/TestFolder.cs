namespace RelayDesk.Tests;

/// <summary>A fresh temporary folder, deleted with its contents on Dispose.</summary>
public sealed class TestFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("relaydesk-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
