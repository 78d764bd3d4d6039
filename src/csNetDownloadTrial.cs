/*
 * Sends files to a web client or saves remote resources to disk through one DownloadClass, whose
 * settings are read by each operation at call time: attachment or inline disposition, suggested
 * file name, request timeout and user agent. StreamFile writes a local file into the current
 * ASP.NET response, and SaveFromURL copies an HTTP response body into a local file. StreamFromURL
 * buffers a remote body in memory, then writes it to the response with the same headers StreamFile
 * builds. Each of these three first compares the clock with the cutoff set in the constructor and
 * throws EExpiryError once it is passed; other failures are rethrown as EDownloadError with a
 * fixed message. GetContentType looks up a MIME type in the Windows registry by extension, and the
 * nested Meta classes and static helpers forward class queries to Borland.Delphi runtime helpers.
 */
namespace csNetDownloadTrial
{
    using Microsoft.Win32;
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Web;

    #region Types

    /// <summary>
    /// Holds the download settings as plain fields behind properties, so callers should set them
    /// before calling a download method. Browsable(false) hides the properties from designers.
    /// </summary>
    [Borland.Delphi.TUnitName("csNetDownloadTrial")]
    public class DownloadClass
    {
        /// <summary>
        /// Class-reference object for DownloadClass. The static constructor creates the single
        /// Instance and forces DownloadClass's own static constructor to run, and CreateInstance
        /// returns a new DownloadClass with default settings.
        /// </summary>
        [CLSCompliant(false), ComVisible(false)]
        public class Meta : Borland.Delphi.TClass
        {
            public static Meta Instance;

            public Meta()
            {
                // Stores the DownloadClass type handle in the inherited field, tying this class
                // reference to DownloadClass.
                this.FInstanceTypeHandle = typeof(csNetDownloadTrial.DownloadClass).TypeHandle;
            }

            static Meta()
            {
                csNetDownloadTrial.DownloadClass.Meta.Instance = new csNetDownloadTrial.DownloadClass.Meta();
                // Forcing DownloadClass's static constructor here makes the unit initialization it
                // triggers happen before Instance is used.
                RuntimeHelpers.RunClassConstructor(typeof(csNetDownloadTrial.DownloadClass).TypeHandle);
            }

            public virtual object CreateInstance()
            {
                return new csNetDownloadTrial.DownloadClass();
            }
        }

        /// <summary>
        /// When true, StreamFile and StreamFromURL send Content-Disposition "attachment"; otherwise
        /// they send "inline".
        /// </summary>
        internal bool FAttachment;
        /// <summary>
        /// Suggested download name; the empty default makes the streaming methods fall back to the
        /// name taken from the file path or URL path.
        /// </summary>
        internal string FPromptName;
        /// <summary>
        /// Request timeout in milliseconds, copied to HttpWebRequest.Timeout by both URL methods;
        /// the default of 60000 means 60 seconds.
        /// </summary>
        internal int FTimeout;
        /// <summary>
        /// User-Agent header for outgoing requests; it is empty by default.
        /// </summary>
        internal string FHTTPUserAgent;
        /// <summary>
        /// Cutoff compared with DateTime.Now at the start of each of the three download methods.
        /// </summary>
        internal DateTime Expiry;

        [Browsable(false)]
        public bool Attachment
        {
            get
            {
                return this.FAttachment;
            }
            set
            {
                this.FAttachment = value;
            }
        }

        [Browsable(false)]
        public string PromptName
        {
            get
            {
                return this.FPromptName;
            }
            set
            {
                this.FPromptName = value;
            }
        }

        [Browsable(false)]
        public int Timeout
        {
            get
            {
                return this.FTimeout;
            }
            set
            {
                this.FTimeout = value;
            }
        }

        [Browsable(false)]
        public string HTTPUserAgent
        {
            get
            {
                return this.FHTTPUserAgent;
            }
            set
            {
                this.FHTTPUserAgent = value;
            }
        }

        /// <summary>
        /// Read-only constant text; nothing else in the class reads it.
        /// </summary>
        [Browsable(false)]
        public string Version
        {
            get
            {
                return "csNetDownload Trial Version 1.0.2.0 by Cyronex. Expires 31st March 2017.";
            }
        }

        /// <summary>
        /// Downloads a file from the server's local disk.
        ///
        /// The file specified in FileName is downloaded to the user's browser, which will normally pop up a
        /// save file box.
        /// </summary>
        /// <param name="FileName">
        /// </param>
        public void StreamFile(string FileName)
        {
            object wrappedException;
            // Checked before anything else, so once the cutoff has passed this throws EExpiryError
            // even for a missing file.
            if (DateTime.Now > this.Expiry)
            {
                wrappedException = new EExpiryError("The csNetDownload trial period has expired. Visit www.cyronex.example to buy the full version.");
                throw wrappedException as Exception;
            }
            FileInfo localFile = new FileInfo(FileName);
            // A missing file reaches the else branch and throws EDownloadError "File not found"
            // outside the try, so it is not rewrapped.
            if (localFile.Exists)
            {
                try
                {
                    // Length comes from FileInfo, so Content-Length matches the byte count on
                    // disk.
                    Int64 filesize = localFile.Length;
                    string dd;
                    string promptname;
                    if (this.FAttachment)
                    {
                        dd = "attachment";
                    }
                    else
                    {
                        dd = "inline";
                    }
                    // Comparing with the empty string decides the fallback: with no prompt name
                    // set, the last path segment is used, for example C:\files\report.pdf gives
                    // report.pdf.
                    if (Borland.Delphi.Units.System.WStrCmp(this.FPromptName, "") == 0)
                    {
                        promptname = Path.GetFileName(FileName);
                    }
                    else
                    {
                        promptname = this.FPromptName;
                    }
                    // With Attachment false and PromptName empty, the header for
                    // C:\files\report.pdf reads: inline; filename="report.pdf". The name is
                    // inserted between the quotes as it stands.
                    HttpContext.Current.Response.AddHeader("Content-Disposition", dd + "; filename=\"" + promptname + "\"");
                    HttpContext.Current.Response.AddHeader("Content-Length", filesize.ToString());
                    // TransmitFile hands the file to the response without reading it into this
                    // process's memory, so both headers must already be added at this point.
                    HttpContext.Current.Response.TransmitFile(FileName);
                }
                catch (System.UnauthorizedAccessException e)
                {
                    // Records the caught exception in the Delphi runtime's ExceptObject; the new
                    // EDownloadError does not carry it as its inner exception.
                    Borland.Delphi.Units.System.ExceptObject = e;
                    wrappedException = new EDownloadError("Error opening the file - access denied.");
                    throw wrappedException as Exception;
                }
                catch (Exception caughtException)
                {
                    // RuntimeWrappedException wraps thrown objects that do not derive from
                    // Exception, and unwrapping it stores the thrown object itself in
                    // ExceptObject.
                    wrappedException = ((caughtException is RuntimeWrappedException) ? ((RuntimeWrappedException)caughtException).WrappedException : caughtException);
                    Borland.Delphi.Units.System.ExceptObject = wrappedException;
                    wrappedException = new EDownloadError("Error opening the file.");
                    throw wrappedException as Exception;
                }
            }
            else
            {
                wrappedException = new EDownloadError("File not found");
                throw wrappedException as Exception;
            }
        }

        /// <summary>
        /// Defaults are inline disposition, an empty prompt name and user agent, a 60000 ms
        /// timeout, and the fixed cutoff in Expiry.
        /// </summary>
        public DownloadClass()
        {
            this.FAttachment = false;
            this.FPromptName = "";
            this.FTimeout = 60000;
            this.FHTTPUserAgent = "";
            // No time of day is given, so the cutoff is midnight at the start of that day, built
            // with an explicit Gregorian calendar.
            Expiry = new DateTime(2017, 3, 31, new System.Globalization.GregorianCalendar());
        }

        /// <summary>
        /// Copies a remote file from the calling URL to a specified filename on the local disk.
        /// </summary>
        /// <param name="URL">
        /// </param>
        /// <param name="FileName">
        /// </param>
        public void SaveFromURL(string URL, string FileName)
        {
            int i;
            BinaryReader br;
            BinaryWriter bw;
            HttpWebRequest req;
            Uri remote;
            object wrappedException;
            if (DateTime.Now > this.Expiry)
            {
                wrappedException = new EExpiryError("The csNetDownload trial period has expired. Visit www.cyronex.example to buy the full version.");
                throw wrappedException as Exception;
            }
            // Uri parsing happens before any file is opened, and its exception for malformed input
            // is not wrapped.
            remote = new Uri(URL);
            // CreateDefault builds a request for the URL's scheme, and the cast expects an http or
            // https URL.
            req = (HttpWebRequest)(WebRequest.CreateDefault(remote));
            req.Timeout = this.FTimeout;
            req.UserAgent = this.FHTTPUserAgent;
            FileStream s;
            try
            {
                // OpenOrCreate keeps any existing content, so the stream is truncated later with
                // SetLength(0) once a response has arrived.
                s = new FileStream(FileName, FileMode.OpenOrCreate);
            }
            catch (Exception caughtException)
            {
                wrappedException = ((caughtException is RuntimeWrappedException) ? ((RuntimeWrappedException)caughtException).WrappedException : caughtException);
                Borland.Delphi.Units.System.ExceptObject = wrappedException;
                wrappedException = new EDownloadError("Error creating the file.");
                throw wrappedException as Exception;
            }
            // The nested try/finally blocks close the response stream, then the response, then the
            // file (the reverse of the order they were opened) on success or failure.
            try
            {
                HttpWebResponse resp;
                Stream stream;
                Byte[] filebuf;
                try
                {
                    // A network error, timeout or non-success status, which HttpWebRequest raises
                    // as WebException, becomes EDownloadError. The outer finally then closes the
                    // file without having changed it.
                    resp = (HttpWebResponse)(req.GetResponse());
                }
                catch (Exception caughtException)
                {
                    wrappedException = ((caughtException is RuntimeWrappedException) ? ((RuntimeWrappedException)caughtException).WrappedException : caughtException);
                    Borland.Delphi.Units.System.ExceptObject = wrappedException;
                    wrappedException = new EDownloadError("Error downloading the remote file.");
                    throw wrappedException as Exception;
                }
                try
                {
                    // Truncation happens only after a response exists, so a failed request leaves
                    // the old file contents in place.
                    s.SetLength(0);
                    stream = resp.GetResponseStream();
                    try
                    {
                        br = new BinaryReader(stream);
                        bw = new BinaryWriter(s);
                        filebuf = new Byte[40960];
                        // Copies in blocks of up to 40960 bytes until Read returns 0, and the last
                        // pass writes zero bytes. For example, a 100000-byte body may arrive as
                        // 40960, 40960, 18080 and then 0.
                        do
                        {
                            i = br.Read(filebuf, 0, 40960);
                            bw.Write(filebuf, 0, i);
                        }
                        while (i != 0);
                    }
                    finally
                    {
                        stream.Close();
                    }
                }
                finally
                {
                    resp.Close();
                }
            }
            finally
            {
                // The BinaryWriter is never closed itself, so closing the FileStream here is what
                // flushes and commits the written bytes.
                s.Close();
            }
        }

        /// <summary>
        /// Copies a remote file from the calling URL directly to the user's browser.  The
        /// user will normally be prompted to hold it on disk, or display it.
        /// </summary>
        /// <param name="URL">
        /// </param>
        public void StreamFromURL(string URL)
        {
            int i;
            BinaryReader br;
            BinaryWriter bw;
            HttpWebRequest req;
            Uri remote;
            object wrappedException;
            if (DateTime.Now > this.Expiry)
            {
                wrappedException = new EExpiryError("The csNetDownload trial period has expired. Visit www.cyronex.example to buy the full version.");
                throw wrappedException as Exception;
            }
            remote = new Uri(URL);
            req = (HttpWebRequest)(WebRequest.CreateDefault(remote));
            req.Timeout = this.FTimeout;
            req.UserAgent = this.FHTTPUserAgent;
            HttpWebResponse resp;
            try
            {
                // The request completes before any header is written to the client, so a failure
                // here leaves the response untouched.
                resp = (HttpWebResponse)(req.GetResponse());
            }
            catch (Exception caughtException)
            {
                wrappedException = ((caughtException is RuntimeWrappedException) ? ((RuntimeWrappedException)caughtException).WrappedException : caughtException);
                Borland.Delphi.Units.System.ExceptObject = wrappedException;
                wrappedException = new EDownloadError("Error downloading the remote file.");
                throw wrappedException as Exception;
            }
            Stream stream;
            Byte[] filebuf = null;
            uint filesize;
            string dd;
            string promptname;
            MemoryStream ms;
            try
            {
                stream = resp.GetResponseStream();
                try
                {
                    br = new BinaryReader(stream);
                    // The whole body is buffered in memory so its length is known for
                    // Content-Length before anything is sent. Memory use therefore grows with the
                    // size of the download.
                    ms = new MemoryStream();
                    bw = new BinaryWriter(ms);
                    filebuf = new Byte[40960];
                    do
                    {
                        i = br.Read(filebuf, 0, 40960);
                        bw.Write(filebuf, 0, i);
                    }
                    while (i != 0);
                    // The byte count of the buffered body, used below as Content-Length.
                    filesize = (uint)ms.Length;
                }
                finally
                {
                    stream.Close();
                }
            }
            finally
            {
                resp.Close();
            }
            if (this.FAttachment)
            {
                dd = "attachment";
            }
            else
            {
                dd = "inline";
            }
            if (Borland.Delphi.Units.System.WStrCmp(this.FPromptName, "") == 0)
            {
                promptname = Path.GetFileName(remote.LocalPath);
            }
            else
            {
                promptname = this.FPromptName;
            }
            HttpContext.Current.Response.AddHeader("Content-Disposition", dd + "; filename=\"" + promptname + "\"");
            HttpContext.Current.Response.AddHeader("Content-Length", filesize.ToString());
            // ToArray copies the buffered bytes, and BinaryWrite sends them after the two headers.
            HttpContext.Current.Response.BinaryWrite(ms.ToArray());

        }

        /// <summary>
        /// Gets the content-type of a local file, which is the same value as would be returned by the
        /// web server in the "Content-Type" header.
        ///
        /// Eg. GetContentType("hello.txt") returns "text/plain"
        /// </summary>
        /// <param name="FileName">
        /// </param>
        /// <returns>Returns a string.
        /// </returns>
        public string GetContentType(string FileName)
        {
            string result;
            object wrappedException;
            RegistryKey rk;
            RegistryKey rk2;
            try
            {
                string Extension;
                // GetExtension keeps the dot, so "hello.txt" gives ".txt", which is the form of
                // the key names under HKEY_CLASSES_ROOT.
                Extension = Path.GetExtension(FileName);
                rk = Registry.ClassesRoot;
                // The subkey is opened read-only and disposed by using. A missing key or a missing
                // "Content Type" value leads to a null dereference, which the catch below turns
                // into the fallback.
                using (rk2 = rk.OpenSubKey(Extension))
                {
                    result = rk2.GetValue("Content Type").ToString();
                }
            }
            catch (Exception caughtException)
            {
                wrappedException = ((caughtException is RuntimeWrappedException) ? ((RuntimeWrappedException)caughtException).WrappedException : caughtException);
                Borland.Delphi.Units.System.ExceptObject = wrappedException;
                // Any failure yields "application/unknown", and ExceptObject is cleared right
                // after being set, so no exception stays recorded once it is handled.
                result = "application/unknown";
                Borland.Delphi.Units.System.ExceptObject = null;
            }
            return result;
        }

        /// <summary>
        /// Delegates to the Delphi runtime helper; the class's own fields are only a bool, strings,
        /// an int and a DateTime.
        /// </summary>
        public void Free()
        {
            Borland.Delphi.TObjectHelper.Free(this);
        }

        [return: Borland.Delphi.TAliasType(typeof(Borland.Delphi.TClass))]
        public Borland.Delphi.TClass ClassType()
        {
            return Borland.Delphi.TObjectHelper.ClassType(this);
        }

        /// <summary>
        /// Class-level queries take the Meta class reference as Self and forward it to
        /// TObjectHelper, and the static methods below follow the same pattern.
        /// </summary>
        [Borland.Delphi.TMethod(4u)]
        public static string ClassName(DownloadClass.Meta Self)
        {
            return Borland.Delphi.TObjectHelper.ClassName(Self);
        }

        [Borland.Delphi.TMethod(4u)]
        public static bool ClassNameIs(DownloadClass.Meta Self, [In] string Name)
        {
            return Borland.Delphi.TObjectHelper.ClassNameIs(Self, Name);
        }

        [Borland.Delphi.TMethod(4u)]
        [return: Borland.Delphi.TAliasType(typeof(Borland.Delphi.TClass))]
        public static Borland.Delphi.TClass ClassParent(DownloadClass.Meta Self)
        {
            return Borland.Delphi.TObjectHelper.ClassParent(Self);
        }

        [Borland.Delphi.TMethod(4u)]
        public static Type ClassInfo(DownloadClass.Meta Self)
        {
            return Borland.Delphi.TObjectHelper.ClassInfo(Self);
        }

        [Borland.Delphi.TMethod(4u)]
        public static bool InheritsFrom(DownloadClass.Meta Self, Borland.Delphi.TClass AClass)
        {
            return Borland.Delphi.TObjectHelper.InheritsFrom(Self, AClass);
        }

        [Borland.Delphi.TMethod(4u)]
        public static MemberInfo MethodAddress(DownloadClass.Meta Self, [In] string AName)
        {
            return Borland.Delphi.TObjectHelper.MethodAddress(Self, AName);
        }

        [Borland.Delphi.TMethod(4u)]
        public static string MethodName(DownloadClass.Meta Self, MemberInfo ACode)
        {
            return Borland.Delphi.TObjectHelper.MethodName(Self, ACode);
        }

        /// <summary>
        /// Instance-level lookups pass this to TObjectHelper.
        /// </summary>
        public object FieldAddress([In] string AName)
        {
            return Borland.Delphi.TObjectHelper.FieldAddress(this, AName);
        }

        public void Dispatch(ref object Message)
        {
            Borland.Delphi.TObjectHelper.Dispatch(this, ref Message);
        }

        /// <summary>
        /// Runs the unit's class constructor first, so unit-level initialization happens before
        /// this type is used.
        /// </summary>
        static DownloadClass()
        {
            RuntimeHelpers.RunClassConstructor(typeof(csNetDownloadTrial.Units.csNetDownloadTrial).TypeHandle);
        }
    }

    /// <summary>
    /// Thrown by each download method once the current time is past Expiry, carrying only its
    /// message.
    /// </summary>
    internal class EExpiryError : Exception
    {
        /// <summary>
        /// Class reference whose three CreateInstance overloads match the three constructors.
        /// </summary>
        [CLSCompliant(false), ComVisible(false)]
        public class Meta : Borland.Delphi.TClass
        {
            public static Meta Instance;

            public Meta()
            {
                this.FInstanceTypeHandle = typeof(csNetDownloadTrial.EExpiryError).TypeHandle;
            }

            static Meta()
            {
                csNetDownloadTrial.EExpiryError.Meta.Instance = new csNetDownloadTrial.EExpiryError.Meta();
                RuntimeHelpers.RunClassConstructor(typeof(csNetDownloadTrial.EExpiryError).TypeHandle);
            }

            public virtual object CreateInstance()
            {
                return new csNetDownloadTrial.EExpiryError();
            }

            public virtual object CreateInstance(string message)
            {
                return new csNetDownloadTrial.EExpiryError(message);
            }

            public virtual object CreateInstance(string message, Exception innerException)
            {
                return new csNetDownloadTrial.EExpiryError(message, innerException);
            }
        }

        static EExpiryError()
        {
            // Runs the unit's class constructor, as DownloadClass does, before this type is used.
            RuntimeHelpers.RunClassConstructor(typeof(csNetDownloadTrial.Units.csNetDownloadTrial).TypeHandle);
        }

        public EExpiryError()
        {
        }

        public EExpiryError(string message)
            : base(message)
        {
        }

        public EExpiryError(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Thrown for a missing file, failures opening or creating a file, and request failures; on
    /// these paths the underlying exception is not attached as InnerException.
    /// </summary>
    internal class EDownloadError : Exception
    {
        /// <summary>
        /// Class reference whose three CreateInstance overloads match the three constructors.
        /// </summary>
        [CLSCompliant(false), ComVisible(false)]
        public class Meta : Borland.Delphi.TClass
        {
            public static Meta Instance;

            public Meta()
            {
                this.FInstanceTypeHandle = typeof(csNetDownloadTrial.EDownloadError).TypeHandle;
            }

            static Meta()
            {
                csNetDownloadTrial.EDownloadError.Meta.Instance = new csNetDownloadTrial.EDownloadError.Meta();
                RuntimeHelpers.RunClassConstructor(typeof(csNetDownloadTrial.EDownloadError).TypeHandle);
            }

            public virtual object CreateInstance()
            {
                return new csNetDownloadTrial.EDownloadError();
            }

            public virtual object CreateInstance(string message)
            {
                return new csNetDownloadTrial.EDownloadError(message);
            }

            public virtual object CreateInstance(string message, Exception innerException)
            {
                return new csNetDownloadTrial.EDownloadError(message, innerException);
            }
        }

        static EDownloadError()
        {
            // Runs the unit's class constructor, as DownloadClass does, before this type is used.
            RuntimeHelpers.RunClassConstructor(typeof(csNetDownloadTrial.Units.csNetDownloadTrial).TypeHandle);
        }

        public EDownloadError()
        {
        }

        public EDownloadError(string message)
            : base(message)
        {
        }

        public EDownloadError(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    #endregion
}
