/*
 * Starts the program named in a Base64 JSON request inside a pseudo console, copies the console's
 * output to the helper's standard output, and returns the program's exit code. Run builds the
 * command line with Quote, checks the size with Size, and creates the pipes, the console, a job
 * and the suspended-then-resumed process. Two background threads share the console and job
 * handles: one drains output, and one reads JSON lines from standard input. Info keeps the status
 * file current, and every exit path, including failure, goes through one cleanup block.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace RemoteBridge
{
 public static class ConPtyHost
 {
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool CreatePipe(out IntPtr r,out IntPtr w,IntPtr a,uint s);
  [DllImport("kernel32.dll")]static extern int CreatePseudoConsole(Coord size,IntPtr input,IntPtr output,uint flags,out IntPtr console);
  [DllImport("kernel32.dll")]static extern int ResizePseudoConsole(IntPtr console,Coord size);
  [DllImport("kernel32.dll")]static extern void ClosePseudoConsole(IntPtr console);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool InitializeProcThreadAttributeList(IntPtr list,int count,uint flags,ref IntPtr size);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool UpdateProcThreadAttribute(IntPtr list,uint flags,IntPtr attribute,IntPtr value,IntPtr size,IntPtr previous,IntPtr returned);
  [DllImport("kernel32.dll")]static extern void DeleteProcThreadAttributeList(IntPtr list);
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool CreateProcess(string app,StringBuilder command,IntPtr pa,IntPtr ta,bool inherit,uint flags,IntPtr environment,string cwd,ref StartupEx startup,out ProcessInfo info);
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern IntPtr CreateJobObject(IntPtr attributes,string name);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool SetInformationJobObject(IntPtr job,int type,ref Limits info,uint length);
  [DllImport("kernel32.dll",SetLastError=true)]static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
  [DllImport("kernel32.dll")]static extern bool TerminateJobObject(IntPtr job,uint code);
  [DllImport("kernel32.dll")]static extern bool TerminateProcess(IntPtr process,uint code);
  [DllImport("kernel32.dll")]static extern uint ResumeThread(IntPtr thread);
  [DllImport("kernel32.dll")]static extern uint WaitForSingleObject(IntPtr handle,uint timeout);
  [DllImport("kernel32.dll")]static extern bool GetExitCodeProcess(IntPtr process,out uint code);
  [DllImport("kernel32.dll")]static extern bool CloseHandle(IntPtr handle);
  [DllImport("kernel32.dll")]static extern IntPtr GetStdHandle(int kind);
  /// <summary>
  /// Accepts 20–300 columns and 5–200 rows. For example, 80×24 passes and 10×24 throws, so a bad
  /// resize message ends the input loop.
  /// </summary>
  static Coord Size(int columns,int rows){if(columns<20||columns>300||rows<5||rows>200)throw new ArgumentException("Invalid terminal size");return new Coord{x=(short)columns,y=(short)rows};}
  /// <summary>
  /// Doubles backslashes only before a quote or the closing quote. Tracing `a\"b` gives `"a\\\"b"`,
  /// and `C:\dir\` gives `"C:\dir\\"`, so each argument survives re-splitting intact.
  /// </summary>
  static string Quote(string arg){StringBuilder o=new StringBuilder("\"");int s=0;foreach(char c in arg){if(c=='\\'){s++;continue;}if(c=='"'){o.Append('\\',s*2+1);o.Append(c);}else{o.Append('\\',s);o.Append(c);}s=0;}o.Append('\\',s*2);o.Append('"');return o.ToString();}
  /// <summary>
  /// Zeroing the handle after closing makes repeated cleanup calls harmless.
  /// </summary>
  static void Close(ref IntPtr h){if(h!=IntPtr.Zero){CloseHandle(h);h=IntPtr.Zero;}}
  /// <summary>
  /// Any exception from Run prints one fixed marker to standard error and exits with 1.
  /// </summary>
  public static int Main(string[] args){try{return Run(args);}catch{Console.Error.WriteLine("CONPTY_START_OR_IO_FAILED");return 1;}}
  /// <summary>
  /// Writes `{"pid":…,"columns":…,"rows":…}` to a .tmp file and then replaces or moves it into
  /// place, so a reader never sees a half-written status.
  /// </summary>
  static void Info(string file,uint pid,int columns,int rows){if(String.IsNullOrEmpty(file))return;System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));string tmp=file+".tmp";System.IO.File.WriteAllText(tmp,new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new{pid,columns,rows}),new System.Text.UTF8Encoding(false));if(System.IO.File.Exists(file))System.IO.File.Replace(tmp,file,null);else System.IO.File.Move(tmp,file);}
  static int Run(string[] args)
  {
    // The single argument is Base64 of a JSON object with keys executable, cwd, args, columns,
    // rows and an optional infoPath. A missing key throws and ends up in Main's handler.
    if(args.Length!=1||args[0].Length>500000)throw new ArgumentException();
    var json=new System.Web.Script.Serialization.JavaScriptSerializer(){MaxJsonLength=500000};
    var req=json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(Encoding.UTF8.GetString(Convert.FromBase64String(args[0])));
    string executable=(string)req["executable"],cwd=(string)req["cwd"];
    if(!System.IO.Path.IsPathRooted(executable)||!System.IO.File.Exists(executable))throw new ArgumentException();
    var builder=new StringBuilder(Quote(executable));
    var arguments=new System.Collections.Generic.List<string>();
    foreach(object value in (System.Collections.IEnumerable)req["args"])arguments.Add((string)value);
    // The command line is limited to 32 arguments of at most 8192 characters each, appended after
    // the quoted executable.
    if(arguments.Count>32)throw new ArgumentException();
    foreach(string argument in arguments){if(argument.Length>8192)throw new ArgumentException();builder.Append(' ').Append(Quote(argument));}
    int columns=Convert.ToInt32(req["columns"]);
    int rows=Convert.ToInt32(req["rows"]);
    string infoFile=req.ContainsKey("infoPath")?(string)req["infoPath"]:null;
    // Every handle starts at zero so that the finally block can release exactly those that were
    // created.
    IntPtr inputRead=IntPtr.Zero,inputWrite=IntPtr.Zero,outputRead=IntPtr.Zero,outputWrite=IntPtr.Zero,console=IntPtr.Zero,job=IntPtr.Zero;
    ProcessInfo info=new ProcessInfo();StartupEx startup=new StartupEx();
    bool started=false,attributesInitialized=false;Thread reader=null;System.IO.FileStream drainedOutput=null,childInput=null;
    // The lock lets a resize either finish before cleanup starts or see closing and stop, so the
    // console is never resized after it is closed.
    object gate=new object();bool closing=false;
    try
    {
      if(!CreatePipe(out inputRead,out inputWrite,IntPtr.Zero,0)||!CreatePipe(out outputRead,out outputWrite,IntPtr.Zero,0))throw new System.ComponentModel.Win32Exception();
      if(CreatePseudoConsole(Size(columns,rows),inputRead,outputWrite,0,out console)!=0)throw new InvalidOperationException();
      // Ownership moves to the streams, and zeroing the raw variables keeps cleanup from closing
      // these handles twice.
      drainedOutput=new System.IO.FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(outputRead,true),System.IO.FileAccess.Read);outputRead=IntPtr.Zero;
      childInput=new System.IO.FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(inputWrite,true),System.IO.FileAccess.Write);inputWrite=IntPtr.Zero;
      // Copies output in 8 KB chunks, flushing each chunk, until Read returns 0. Any I/O error
      // terminates the whole job.
      reader=new Thread(()=>{try{var stdout=new System.IO.FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(GetStdHandle(-11),false),System.IO.FileAccess.Write);byte[] chunk=new byte[8192];int read;while((read=drainedOutput.Read(chunk,0,chunk.Length))>0){stdout.Write(chunk,0,read);stdout.Flush();}}catch{TerminateJobObject(job,1);}});reader.IsBackground=true;
      // The first call only reports the buffer size the attribute list needs, and a zero size is
      // treated as failure.
      IntPtr size=IntPtr.Zero;InitializeProcThreadAttributeList(IntPtr.Zero,1,0,ref size);if(size==IntPtr.Zero)throw new System.ComponentModel.Win32Exception();startup.attributes=Marshal.AllocHGlobal(size);
      if(!InitializeProcThreadAttributeList(startup.attributes,1,0,ref size))throw new System.ComponentModel.Win32Exception();attributesInitialized=true;
      // The console handle itself is the attribute value, so the value size is IntPtr.Size.
      if(!UpdateProcThreadAttribute(startup.attributes,0,(IntPtr)0x00020016,console,(IntPtr)IntPtr.Size,IntPtr.Zero,IntPtr.Zero))throw new System.ComponentModel.Win32Exception();
      startup.startup.cb=(uint)Marshal.SizeOf(startup);startup.startup.flags=0x100; // pseudoconsole owns child standard I/O
      job=CreateJobObject(IntPtr.Zero,null);if(job==IntPtr.Zero)throw new System.ComponentModel.Win32Exception();
      // Marshal.SizeOf is passed with the struct, so the Limits field layout must match the native
      // structure.
      Limits limits=new Limits();limits.basic.flags=0x2000;if(!SetInformationJobObject(job,9,ref limits,(uint)Marshal.SizeOf(limits)))throw new System.ComponentModel.Win32Exception();
      if(!CreateProcess(executable,builder,IntPtr.Zero,IntPtr.Zero,false,0x00000004u|0x00080000u,IntPtr.Zero,cwd,ref startup,out info))throw new System.ComponentModel.Win32Exception(); // suspended, with the extended startup info
      // started becomes true only after the job holds the process. If assignment fails, cleanup
      // kills the process directly.
      if(!AssignProcessToJobObject(job,info.process))throw new System.ComponentModel.Win32Exception();started=true;
      // The reader starts before the thread resumes, so output is drained from the program's first
      // write.
      reader.Start();if(ResumeThread(info.thread)==UInt32.MaxValue)throw new System.ComponentModel.Win32Exception();
      // The console now holds these pipe ends. Keeping the helper's copies open would stop the
      // output read from ever reaching end of stream.
      Close(ref inputRead);Close(ref outputWrite);
      Info(infoFile,info.pid,columns,rows);
      var protocolInput=new System.IO.StreamReader(new System.IO.FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(GetStdHandle(-10),false),System.IO.FileAccess.Read),new UTF8Encoding(false));
      // An input line looks like `{"kind":"resize","columns":120,"rows":40}` or an "input" line
      // with Base64 data of up to 262144 decoded bytes. Any other kind, an oversized line, or the
      // end of standard input terminates the job.
      new Thread(()=>{try{string line;while((line=protocolInput.ReadLine())!=null){if(line.Length>400000)throw new System.IO.InvalidDataException();var message=json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(line);string kind=(string)message["kind"];if(kind=="input"){byte[] bytes=Convert.FromBase64String((string)message["data"]);if(bytes.Length>262144)throw new System.IO.InvalidDataException();childInput.Write(bytes,0,bytes.Length);childInput.Flush();}else if(kind=="resize"){lock(gate){if(closing)break;var candidateColumns=Convert.ToInt32(message["columns"]);var candidateRows=Convert.ToInt32(message["rows"]);if(ResizePseudoConsole(console,Size(candidateColumns,candidateRows))!=0)throw new InvalidOperationException();Info(infoFile,info.pid,candidateColumns,candidateRows);}}else throw new System.IO.InvalidDataException();}TerminateJobObject(job,1);}catch(Exception exception){Console.Error.WriteLine("CONPTY_INPUT_FAILED_"+exception.GetType().Name);TerminateJobObject(job,1);}})
        {IsBackground=true}.Start();
      if(WaitForSingleObject(info.process,UInt32.MaxValue)!=0)throw new System.ComponentModel.Win32Exception();
      // The exit code is cast from uint to int, so 0xFFFFFFFF is returned as -1.
      uint code;if(!GetExitCodeProcess(info.process,out code))throw new System.ComponentModel.Win32Exception();return (int)code;
    }
    finally
    {
      lock(gate)closing=true;
      if(!started&&info.process!=IntPtr.Zero)TerminateProcess(info.process,1);
      Close(ref job);
      // Closing the console lets the output pipe reach its end, which ends the reader's loop.
      if(console!=IntPtr.Zero){ClosePseudoConsole(console);console=IntPtr.Zero;}
      if(childInput!=null)childInput.Dispose();
      // The reader gets three seconds to finish draining before its stream is disposed without
      // waiting any longer.
      if(reader!=null&&reader.IsAlive)reader.Join(3000);
      if(drainedOutput!=null)drainedOutput.Dispose();
      Close(ref inputRead);Close(ref inputWrite);Close(ref outputRead);Close(ref outputWrite);
      // The list is deleted only if initialization succeeded, while the memory is freed whenever
      // it was allocated.
      if(attributesInitialized)DeleteProcThreadAttributeList(startup.attributes);
      if(startup.attributes!=IntPtr.Zero)Marshal.FreeHGlobal(startup.attributes);
      Close(ref info.thread);Close(ref info.process);
    }
  }
  /// <summary>
  /// These structs are marshalled by value, so their field order and widths must mirror the native
  /// layouts. In Coord, x holds columns and y holds rows.
  /// </summary>
  struct Coord{public short x,y;}struct ProcessInfo{public IntPtr process,thread;public uint pid,tid;}struct Startup{public uint cb;public IntPtr reserved,desktop,title;public uint x,y,width,height,charsX,charsY,fill,flags;public ushort show,reservedSize;public IntPtr reserved2,stdin,stdout,stderr;}struct StartupEx{public Startup startup;public IntPtr attributes;}struct IoCounters{public ulong readOps,writeOps,otherOps,readBytes,writeBytes,otherBytes;}struct BasicLimits{public long processTime,jobTime;public uint flags;public UIntPtr minimum,maximum;public uint active;public UIntPtr affinity;public uint priority,scheduling;}struct Limits{public BasicLimits basic;public IoCounters io;public UIntPtr processMemory,jobMemory,peakProcess,peakJob;}
 }
}
