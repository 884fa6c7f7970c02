/*
 * Appends one JSON object per line to a daily, size-capped log file under the local application
 * data folder. Every public logging method funnels into Write under a single lock, and
 * EnsureWriter opens or rotates the file before each entry. Old files are pruned at construction
 * and on each rotation. Logging failures are swallowed, and after Dispose new entries are silently
 * dropped.
 */
using System.Text.Json;

namespace WaveLinkControl.Windows.Diagnostics;

internal sealed class JsonFileLog : IDisposable
{
    /// <summary>
    /// A file at or above 10 MiB is not reused. Rotation is checked before writing, so the last
    /// entry can push a file slightly past this size.
    /// </summary>
    private const long MaxFileBytes=10*1024*1024;
    private const int RetentionDays=21;
    private readonly string directory;
    private readonly object gate=new();
    private readonly JsonSerializerOptions serializerOptions=new(JsonSerializerDefaults.Web);
    private StreamWriter? writer;
    private DateOnly currentDate;
    private int sequence;
    private bool disposed;

    private JsonFileLog(string directory){this.directory=directory;Directory.CreateDirectory(directory);RemoveExpiredFiles();}

    public static JsonFileLog CreateDefault()=>new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Wave Link Control","Logs"));
    public string DirectoryPath=>directory;
    /// <summary>
    /// Only Error invokes this, after the entry is written. Anything the callback throws is caught
    /// and ignored.
    /// </summary>
    public Action<string,string,Exception?>? ErrorReporter{get;set;}
    public void Trace(string category,string eventName,string message,IReadOnlyDictionary<string,object?>? details=null)=>Write("trace",category,eventName,message,null,details);
    public void Info(string category,string eventName,string message,IReadOnlyDictionary<string,object?>? details=null)=>Write("information",category,eventName,message,null,details);
    public void Warning(string category,string eventName,string message,Exception? exception=null,IReadOnlyDictionary<string,object?>? details=null)=>Write("warning",category,eventName,message,exception,details);
    public void Error(string category,string eventName,string message,Exception? exception=null,IReadOnlyDictionary<string,object?>? details=null)
    {
        Write("error",category,eventName,message,exception,details);
        try{ErrorReporter?.Invoke(category,eventName,exception);}catch{}
    }

    private void Write(string severity,string category,string eventName,string message,Exception? exception,IReadOnlyDictionary<string,object?>? details)
    {
        lock(gate)
        {
            if(disposed) return;
            try
            {
                EnsureWriter();
                var entry=new LogEntry(DateTimeOffset.UtcNow,severity,category,eventName,message,exception is null?null:ExceptionDetails.From(exception),details);
                // The explicit Flush, together with AutoFlush and WriteThrough, pushes each entry
                // to the file at once, so a crash loses at most the entry being written.
                writer!.WriteLine(JsonSerializer.Serialize(entry,serializerOptions)); writer.Flush();
            }
            catch{}
        }
    }

    private void EnsureWriter()
    {
        var date=DateOnly.FromDateTime(DateTime.UtcNow);
        if(writer is not null&&currentDate==date&&writer.BaseStream.Length<MaxFileBytes) return;
        writer?.Dispose(); writer=null; currentDate=date; var stem=$"wavelink-control-{date:yyyy-MM-dd}"; sequence=0; string path;
        // Tries the base name, then the -1, -2 and later suffixes, stopping at the first file that
        // is absent or still under the limit. For example, with the base and -1 files full, -2 is
        // opened for append.
        do{var suffix=sequence==0?string.Empty:$"-{sequence}"; path=Path.Combine(directory,stem+suffix+".jsonl"); sequence++;}while(File.Exists(path)&&new FileInfo(path).Length>=MaxFileBytes);
        var stream=new FileStream(path,FileMode.Append,FileAccess.Write,FileShare.Read,16384,FileOptions.WriteThrough); writer=new StreamWriter(stream){AutoFlush=true};
        RemoveExpiredFiles();
    }

    private void RemoveExpiredFiles()
    {
        try
        {
            var cutoff=DateTime.UtcNow.AddDays(-RetentionDays);
            // Age is judged by last write time, so any .jsonl file in the folder left untouched
            // for 21 days is deleted.
            foreach(var file in new DirectoryInfo(directory).EnumerateFiles("*.jsonl")) if(file.LastWriteTimeUtc<cutoff) file.Delete();
        }
        catch{}
    }

    public void Dispose(){lock(gate){if(disposed)return;disposed=true;writer?.Dispose();writer=null;}}

    private sealed record LogEntry(DateTimeOffset Timestamp,string Severity,string Category,string Event,string Message,ExceptionDetails? Exception,IReadOnlyDictionary<string,object?>? Details);
    private sealed record ExceptionDetails(string Type,string Message,string? StackTrace,ExceptionDetails? Inner)
    {
        /// <summary>
        /// Recurses through InnerException, nesting one record per level, and follows only that
        /// single chain.
        /// </summary>
        public static ExceptionDetails From(Exception exception)=>new(exception.GetType().FullName??exception.GetType().Name,exception.Message,exception.StackTrace,exception.InnerException is null?null:From(exception.InnerException));
    }
}
