/*
 * Each test starts the built helper as a user does, `mono --config stubs/mono.config
 * src/bin/Debug/net48/ConPtyHost.exe <Base64 request>` from the project's root, writes its input
 * lines and keeps standard input open unless the test means to close it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;
namespace RemoteBridge
{
 public class ConPtyHostTests
 {
  /// <summary>
  /// Walks up from the test assembly's directory until it finds one holding "stubs", so the
  /// relative helper and config paths in Run resolve from the project root.
  /// </summary>
  static readonly string root=Root(AppContext.BaseDirectory);
  /// <summary>
  /// The ending separator is trimmed first because GetDirectoryName of a path ending in a separator
  /// returns that same directory, and the recursion would never climb.
  /// </summary>
  static string Root(string dir)=>Directory.Exists(Path.Combine(dir,"stubs"))?dir:Root(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir)));
  /// <summary>
  /// The "sh" after the script becomes $0, so each extra string in more arrives as $1, $2 and so
  /// on; the pty starts at 80 columns by 24 rows.
  /// </summary>
  static Dictionary<string,object> Sh(string script,params string[] more)=>new Dictionary<string,object>{["executable"]="/bin/sh",["cwd"]="/tmp",["args"]=new[]{"-c",script,"sh"}.Concat(more).ToArray(),["columns"]=80,["rows"]=24};
  /// <summary>
  /// The request goes to the helper as one argument: UTF-8 JSON, then Base64.
  /// </summary>
  static string Encode(object request)=>Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(request));
  /// <summary>
  /// Builds one input message; for example, "hello\n" becomes data "aGVsbG8K", which the helper
  /// passes to the program as typed keys.
  /// </summary>
  static string Typed(string text)=>JsonSerializer.Serialize(new{kind="input",data=Convert.ToBase64String(Encoding.UTF8.GetBytes(text))});
  /// <summary>
  /// Returns the exit code and the helper's standard output (pty line ends made plain) and error.
  /// </summary>
  static (int code,string output,string error) Run(string[] args,string[] lines=null,bool close=false,Action<StreamReader> during=null)
  {
    var start=new ProcessStartInfo("mono"){WorkingDirectory=root,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
    foreach(string a in new[]{"--config","stubs/mono.config","src/bin/Debug/net48/ConPtyHost.exe"}.Concat(args))start.ArgumentList.Add(a);
    // Standard error is drained from the start, so a full error pipe cannot stall the helper while
    // the test reads output.
    using var p=Process.Start(start);var error=p.StandardError.ReadToEndAsync();
    // during reads early output while the program is still running, before the remaining output is
    // collected.
    during?.Invoke(p.StandardOutput);var output=p.StandardOutput.ReadToEndAsync();
    foreach(string line in lines??new string[0])p.StandardInput.WriteLine(line);p.StandardInput.Flush();
    if(close)p.StandardInput.Close();
    // After 30 seconds the helper and its whole process tree are killed, and the test fails with a
    // timeout.
    if(!p.WaitForExit(30000)){p.Kill(true);throw new TimeoutException();}
    // The pty turns each "\n" into "\r\n"; this undoes that so the assertions can use plain
    // newlines.
    return (p.ExitCode,output.Result.Replace("\r\n","\n"),error.Result);
  }
  static (int code,string output,string error) Run(object request,params string[] lines)=>Run(new[]{Encode(request)},lines);
  /// <summary>
  /// The state letter follows the ") " that closes the name in /proc stat, e.g. "123 (sleep) S"
  /// gives 'S'. A zombie or a missing entry counts as gone.
  /// </summary>
  static bool Alive(int pid){try{return File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1][0]!='Z';}catch(IOException){return false;}}
  [Fact]public void OutputAndExitCodeAreTheProgramsOwn(){var r=Run(Sh("echo hello; exit 7"));Assert.Equal(7,r.code);Assert.Contains("hello\n",r.output);}
  [Fact]public void RelativeExecutableIsRefused(){var q=Sh("exit 0");q["executable"]="bin/sh";var r=Run(q);Assert.Equal(1,r.code);Assert.Equal("CONPTY_START_OR_IO_FAILED\n",r.error);}
  [Fact]public void TypedLineReachesTheProgram(){var r=Run(Sh("read l; echo got:$l"),Typed("hello\n"));Assert.Equal(0,r.code);Assert.Contains("got:hello\n",r.output);}
  [Fact]public void ResizeReachesTheProgramAndTheStatusFile()
  {
    // The GUID directory does not exist yet, so the file can only be read afterwards if the helper
    // creates the path.
    string info=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"),"info.json");var q=Sh("read l; stty size");q["infoPath"]=info;
    // The script blocks on read until the typed newline, so stty runs only after the resize has
    // been applied.
    var r=Run(q,"{\"kind\":\"resize\",\"columns\":120,\"rows\":40}",Typed("\n"));
    // stty prints rows before columns.
    Assert.Contains("\n40 120\n",r.output);Assert.EndsWith(",\"columns\":120,\"rows\":40}",File.ReadAllText(info));
  }
  [Fact]public void StatusFileHoldsTheRealPidAndSize()
  {
    string info=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"),"info.json");var q=Sh("echo pid:$$");q["infoPath"]=info;q["columns"]=90;q["rows"]=30;
    // $$ is the shell's own pid, so the file must name the program rather than the helper.
    var r=Run(q);string pid=r.output.Split("pid:")[1].Split('\n')[0];
    Assert.Equal("{\"pid\":"+pid+",\"columns\":90,\"rows\":30}",File.ReadAllText(info));
  }
  [Fact]public void ClosingInputEndsTheProgramAndItsChildren()
  {
    // The first output line gives the pid of the background sleep; closing input must then kill it
    // as well.
    int child=0;var r=Run(new[]{Encode(Sh("sleep 100 & echo child:$!; wait"))},close:true,during:o=>child=int.Parse(o.ReadLine().Split("child:")[1]));
    Assert.Equal(1,r.code);Assert.True(SpinWait.SpinUntil(()=>!Alive(child),5000));
  }
  [Fact]public void ArgumentsArriveIntact()
  {
    // The shell receives: a b, q"u, b\"c, end\, and an empty string, which prints as [].
    var r=Run(Sh("printf '[%s]\\n' \"$@\"","a b","q\"u","b\\\"c","end\\",""));
    Assert.Contains("[a b]\n[q\"u]\n[b\\\"c]\n[end\\]\n[]\n",r.output);
  }
  public static IEnumerable<object[]> BadRequests()
  {
    // These cases are no argument at all and one that is not valid Base64.
    yield return new object[]{new string[0]};yield return new object[]{new[]{"!!"}};
    var q=Sh("exit 0");q.Remove("cwd");yield return new object[]{new[]{Encode(q)}};
    q=Sh("exit 0");q["executable"]="/no/such/file";yield return new object[]{new[]{Encode(q)}};
    // The 30 extra strings plus -c, the script and "sh" make 33 arguments.
    yield return new object[]{new[]{Encode(Sh("exit 0",Enumerable.Repeat("x",30).ToArray()))}};
    yield return new object[]{new[]{Encode(Sh("exit 0",new string('x',8193)))}};
    // With the 20-by-5 and 300-by-200 cases below, these two cases pin each size limit on both
    // sides.
    q=Sh("exit 0");q["columns"]=19;yield return new object[]{new[]{Encode(q)}};
    q=Sh("exit 0");q["rows"]=201;yield return new object[]{new[]{Encode(q)}};
  }
  [Theory,MemberData(nameof(BadRequests))]public void BadRequestGivesTheMarker(string[] args){var r=Run(args);Assert.Equal(1,r.code);Assert.Equal("CONPTY_START_OR_IO_FAILED\n",r.error);}
  [Theory,InlineData(20,5),InlineData(300,200)]public void EdgeSizesStart(int columns,int rows){var q=Sh("stty size");q["columns"]=columns;q["rows"]=rows;Assert.Contains($"{rows} {columns}\n",Run(q).output);}
  /// <summary>
  /// sleep 100 keeps the program alive, so only the bad line ends it; the error names the exception
  /// type. The three lines are an unknown kind, data that is not Base64, and too few columns.
  /// </summary>
  [Theory,InlineData("{\"kind\":\"paste\"}","InvalidDataException"),InlineData("{\"kind\":\"input\",\"data\":\"!!\"}","FormatException"),InlineData("{\"kind\":\"resize\",\"columns\":10,\"rows\":40}","ArgumentException")]
  public void BadInputEndsTheProgram(string line,string type){var r=Run(Sh("sleep 100"),line);Assert.Equal(1,r.code);Assert.StartsWith("CONPTY_INPUT_FAILED_"+type+"\n",r.error);}
 }
}
