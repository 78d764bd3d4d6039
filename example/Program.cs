/*
 * Console driver that reads a file path and a URL from its arguments, sets attachment and
 * prompt-name options on one DownloadClass, prints its version and the file's content type, then
 * tries each transfer call in turn.
 */
using System;
using csNetDownloadTrial;

// Usage: Example.exe <file> <url>
static class Program
{
    static void Main(string[] args)
    {
        // Fewer than two arguments throws before anything is printed.
        string file = args[0], url = args[1];
        DownloadClass download = new DownloadClass();
        download.Attachment = true;
        download.PromptName = "report.pdf";
        Console.WriteLine(download.Version);
        Console.WriteLine("Content type of " + file + ": " + download.GetContentType(file));
        // Each call has its own try block, so one call's exception is printed with its method name
        // and the next call still runs.
        try { download.StreamFile(file); } catch (Exception e) { Console.WriteLine("StreamFile: " + e.Message); }
        try { download.SaveFromURL(url, "saved.pdf"); } catch (Exception e) { Console.WriteLine("SaveFromURL: " + e.Message); }
        try { download.StreamFromURL(url); } catch (Exception e) { Console.WriteLine("StreamFromURL: " + e.Message); }
    }
}
