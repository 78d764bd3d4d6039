/*
 * xUnit tests for DownloadClass. Each of the three transfer methods must throw an exception whose
 * type is named EExpiryError and that carries a fixed message, and SaveFromURL must throw before
 * it creates its target file. GetContentType is checked against a registry key that the test
 * creates under HKEY_CLASSES_ROOT and then removes. The nested Meta class reference is checked
 * against the static class-info helpers.
 */
using System;
using System.IO;
using Microsoft.Win32;
using csNetDownloadTrial;
using Xunit;

public class DownloadClassTests
{
    const string ExpiredMessage = "The csNetDownload trial period has expired. Visit www.cyronex.example to buy the full version.";

    static void AssertExpired(Exception e)
    {
        // Only the type name is compared, so any exception class named EExpiryError passes.
        Assert.Equal("EExpiryError", e.GetType().Name);
        Assert.Equal(ExpiredMessage, e.Message);
    }

    [Fact]
    public void StreamFileThrowsTheExpiryError()
    {
        string file = Path.GetTempFileName();
        try
        {
            AssertExpired(Record.Exception(() => new DownloadClass().StreamFile(file)));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void SaveFromURLThrowsTheExpiryErrorBeforeCreatingTheFile()
    {
        string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        // Port 9 on loopback is the discard port, so the test expects the error without needing a
        // reachable server.
        AssertExpired(Record.Exception(() => new DownloadClass().SaveFromURL("http://127.0.0.1:9/report.pdf", target)));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public void StreamFromURLThrowsTheExpiryError()
    {
        AssertExpired(Record.Exception(() => new DownloadClass().StreamFromURL("http://127.0.0.1:9/report.pdf")));
    }

    [Fact]
    public void GetContentTypeReadsTheRegistry()
    {
        // A GUID suffix yields an extension no other key uses, so the lookup can only find the
        // value set below.
        string ext = ".t" + Guid.NewGuid().ToString("N");
        using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(ext))
        {
            key.SetValue("Content Type", "application/x-test");
        }
        try
        {
            DownloadClass download = new DownloadClass();
            Assert.Equal("application/x-test", download.GetContentType("report" + ext));
            Assert.Equal("application/unknown", download.GetContentType("report.none" + Guid.NewGuid().ToString("N")));
        }
        finally
        {
            // The key tree is removed even when an assertion fails.
            Registry.ClassesRoot.DeleteSubKeyTree(ext);
        }
    }

    [Fact]
    public void ClassInfoDescribesDownloadClass()
    {
        DownloadClass.Meta meta = DownloadClass.Meta.Instance;
        DownloadClass download = (DownloadClass)meta.CreateInstance();
        Assert.Same(meta, download.ClassType());
        Assert.Equal("DownloadClass", DownloadClass.ClassName(meta));
        Assert.True(DownloadClass.ClassNameIs(meta, "downloadclass"));
        Assert.False(DownloadClass.ClassNameIs(meta, "EDownloadError"));
        Assert.True(DownloadClass.InheritsFrom(meta, DownloadClass.ClassParent(meta)));
        Assert.Equal("StreamFile", DownloadClass.MethodName(meta, DownloadClass.MethodAddress(meta, "StreamFile")));
    }
}
