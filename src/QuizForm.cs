/*
 * Runs a ten-question arithmetic quiz window, a self-test, a per-user daily request counter kept
 * in a JSON file, and a loopback HTTP server for embedded web files. The quiz cycles from Next, to
 * a button click in Choose, to a timer tick, and back to Next until ten answers are in. The ledger
 * rereads its file on every call, so Reserve and SetCap always start from the stored state. The
 * server accepts connections in a background loop and serves each one on its own task until
 * Dispose cancels the shared token.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Pilot;
/// <summary>Generates local arithmetic quiz questions and records the answers.</summary>
public sealed class QuizForm:Form
{
    private readonly Label question=new(){Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Font=new("Segoe UI",27,FontStyle.Bold)};
    private readonly Label heading=new(){Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Font=new("Segoe UI",15)};
    /// <summary>
    /// The fixed seed gives the same questions and answer order on every run. number counts
    /// answered questions from 0 to 10, and answer is the index of the correct button.
    /// </summary>
    private int number;private int answer;private readonly Random rng=new(1337);
    /// <summary>
    /// Choose adds one elapsed-milliseconds entry per answered question, and Median reads these
    /// entries.
    /// </summary>
    private readonly List<double> times=[];private readonly Stopwatch clock=new();
    /// <summary>
    /// After each answer this timer keeps the feedback on screen for 600 ms before the next
    /// question appears.
    /// </summary>
    private readonly System.Windows.Forms.Timer advance=new(){Interval=600};
    /// <summary>Number of correct answers.</summary>
    public int Correct{get;private set;}
    /// <summary>True after ten questions.</summary>
    public bool Finished=>number>=10;
    /// <summary>True while feedback is visible before the next generated question.</summary>
    public bool Waiting{get;private set;}
    /// <summary>Prompt text currently displayed to the user.</summary>
    public string QuestionText=>question.Text;
    /// <summary>Median response time.</summary>
    public double Median=>times.Count==0?0:times.Order().ElementAt(times.Count/2);
    /// <summary>The four answer controls.</summary>
    public List<Button> AnswerButtons{get;}=[];
    /// <summary>Creates the sprint window.</summary>
    public QuizForm()
    {
        Text="Pilot — Quiz sprint";Size=new(960,640);MinimumSize=new(720,520);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(27,36,38);ForeColor=Color.White;Padding=new(28);
        // Row 0 holds the heading and row 1 the question, and both span the two columns. The
        // answer buttons fill rows 2 and 3.
        TableLayoutPanel grid=new(){Dock=DockStyle.Fill,ColumnCount=2,RowCount=4};grid.ColumnStyles.Add(new(SizeType.Percent,50));grid.ColumnStyles.Add(new(SizeType.Percent,50));grid.RowStyles.Add(new(SizeType.Absolute,60));grid.RowStyles.Add(new(SizeType.Percent,40));grid.RowStyles.Add(new(SizeType.Percent,30));grid.RowStyles.Add(new(SizeType.Percent,30));Controls.Add(grid);grid.Controls.Add(heading,0,0);grid.SetColumnSpan(heading,2);grid.Controls.Add(question,0,1);grid.SetColumnSpan(question,2);
        Color[] colors=[Color.FromArgb(202,62,83),Color.FromArgb(39,116,203),Color.FromArgb(201,141,23),Color.FromArgb(37,132,94)];
        for(var i=0;i<4;i++)
        {
            // Copies the loop variable so that each click handler passes its own button's index.
            int index=i;
            var button=new Button{Dock=DockStyle.Fill,BackColor=colors[i],ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new("Segoe UI",26,FontStyle.Bold),Margin=new(8)};
            button.Click+=(_,_)=>Choose(index);
            AnswerButtons.Add(button);
            // i%2 picks the column and 2+i/2 the row, so buttons 0 to 3 land at (0,2), (1,2),
            // (0,3) and (1,3).
            grid.Controls.Add(button,i%2,2+i/2);
        }
        // The tick stops the timer first so it fires once per answer. It then counts the answer,
        // and Next shows either the following question or the final score.
        advance.Tick+=(_,_)=>{advance.Stop();number++;Next();};
        Next();
    }
    private void Next()
    {
        // Clearing Waiting lets Choose accept a click on the new question.
        Waiting=false;
        if(Finished)
        {
            heading.Text="ROUND COMPLETE";question.Text=$"{Correct} / 10 correct";
            // Disabling the buttons leaves the final score showing and blocks any further input.
            foreach(var button in AnswerButtons)button.Enabled=false;
            return;
        }
        heading.Text=$"QUIZ SPRINT  /  QUESTION {number+1} OF 10";
        // a runs from 2 to 19 and b from 2 to 14, so a subtraction can be negative, for example 3
        // − 10 = −7.
        var a=rng.Next(2,20);var b=rng.Next(2,15);var op=rng.Next(3);var symbol=new[]{"+","−","×"}[op];var right=op==0?a+b:op==1?a-b:a*b;
        question.Text=$"What is {a} {symbol} {b}?";
        // The four candidates always differ, so IndexOf finds exactly one match. For 7 − 3 the
        // options are 4, 5, 2 and 9 in shuffled order, and answer is the position where 4 ends up.
        var options=new[]{right,right+1,right-2,right+5}.OrderBy(_=>rng.Next()).ToArray();answer=Array.IndexOf(options,right);
        for(var i=0;i<4;i++){AnswerButtons[i].Text=$"{new[]{"▲","◆","●","■"}[i]}  {options[i]}";AnswerButtons[i].Enabled=true;}
        // Timing starts only after the buttons are labelled, so it measures only the user's
        // response.
        clock.Restart();
    }
    private void Choose(int i)
    {
        // The guard drops clicks during feedback and after the round. Each question therefore
        // records one time and at most one point.
        if(Waiting||Finished)return;clock.Stop();times.Add(clock.Elapsed.TotalMilliseconds);if(i==answer)Correct++;
        heading.Text=i==answer?"CORRECT — NEXT QUESTION…":"NEXT QUESTION…";Waiting=true;foreach(var button in AnswerButtons)button.Enabled=false;advance.Start();
    }
    /// <summary>Releases the quiz's private advance timer with the form.</summary>
    protected override void Dispose(bool disposing){if(disposing)advance.Dispose();base.Dispose(disposing);}
}
/// <summary>Built-in verification of rules, macros, the web server and the usage ledger.</summary>
public static class SelfTests
{
    /// <summary>Runs rejection and web-server tests, then writes JSON evidence.</summary>
    public static void Run(string output)
    {
        // Counts each check that passes. When every check passes the count reaches 16, and that
        // number is written as evidence.
        var assertions=0;
        Rules.Validate(new("click",12,14,null,null,null,null),100,100);
        assertions++;
        // If the action does not throw InvalidDataException, the generic exception passes through
        // the catch and aborts the run. The output file is therefore written only when every check
        // passes.
        void Reject(Action action){try{action();throw new Exception("Expected rejection.");}catch(InvalidDataException){assertions++;}}
        Reject(()=>Rules.Validate(new("click",101,1,null,null,null,null),100,100));
        Reject(()=>Rules.Validate(new("click",double.NaN,0,null,null,null,null),10000,10000));
        Reject(()=>Rules.Validate(new("key",null,null,null,"ALT+F4",null,null),10000,10000));
        Reject(()=>Rules.Validate(new("wait",null,null,null,null,0,null),10000,10000));
        Reject(()=>Rules.Validate(new("shell",null,null,"anything",null,null,null),10000,10000));
        Reject(()=>Rules.ReadMacro("{\"version\":1,\"target\":\"desktop\",\"steps\":[{\"kind\":\"done\"}]}"));
        if(Rules.ReadMacro("{\"version\":1,\"target\":\"desktop\",\"steps\":[{\"kind\":\"wait\",\"ms\":500}]}").Steps.Count!=1)throw new Exception("Macro parsing failed.");
        assertions++;
        using(var server=new WebServer())
        using(HttpClient http=new())
        {
            if(!http.GetStringAsync(server.Url).Result.Contains("Quiz sprint"))throw new Exception("Embedded web page missing.");
            assertions++;
            if(!http.GetStringAsync(server.Url+"core.js").Result.Contains("validateAction"))throw new Exception("Embedded web code missing.");
            assertions++;
            // Only allow-listed names are served, so an unlisted file must return 404.
            if(http.GetAsync(server.Url+"outside.txt").Result.StatusCode!=System.Net.HttpStatusCode.NotFound)throw new Exception("Unexpected file exposure.");
            assertions++;
        }
        Dictionary<string,JevOption> jevOptions=new(){{"click_0",new("Click Search",new("click",10,20,null,null,null,null))}};
        using(var json=JsonDocument.Parse("{\"answers\":{\"next\":{\"type\":\"choice\",\"choice\":\"click_0\",\"confidence\":0.9}}}"))
        {
            if(Jev.Parse(json.RootElement,jevOptions).Kind!="click")throw new Exception("Jev parsing failed.");
            assertions++;
        }
        using(var invalid=JsonDocument.Parse("{\"answers\":{\"next\":{\"type\":\"choice\",\"choice\":\"missing\",\"confidence\":0.9}}}"))Reject(()=>Jev.Parse(invalid.RootElement,jevOptions));
        // The ledger file sits next to the output file. It is deleted first so counts from an
        // earlier run cannot carry over.
        var usageFile=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output))!,"usage-self-test.json");if(File.Exists(usageFile))File.Delete(usageFile);
        // The lambda reads the local day variable, so changing that variable later makes the
        // ledger see a new day. With a cap of 2, two reservations must leave Used at 2.
        var day="2026-09-19";var usage=new UsageLedger(usageFile,()=>day);usage.SetCap(2);usage.Reserve("gemini-3.5-flash-lite");usage.Reserve("gemini-3.8-flash");if(usage.Read().Used!=2)throw new Exception("Usage was not persisted.");assertions++;
        // A third reservation against a cap of 2 must throw.
        try{usage.Reserve("gemini-3.5-flash-lite");throw new Exception("Cap not enforced.");}catch(InvalidOperationException){assertions++;}
        // On the next day Used must read 0, while the cap of 2 carries over.
        day="2026-09-20";if(usage.Read().Used!=0||usage.Read().Cap!=2)throw new Exception("Daily reset failed.");assertions++;File.Delete(usageFile);
        File.WriteAllText(output,JsonSerializer.Serialize(new{ok=true,assertions},Rules.Json));
    }
}
/// <summary>A single user's quota, stored locally for that account.</summary>
public record UsageState(string Day,int Cap,int Used,Dictionary<string,int> Models);
/// <summary>Enforces a daily, resetting request cap.</summary>
public sealed class UsageLedger
{
    /// <summary>Per-user quota store in local application data.</summary>
    public static readonly UsageLedger Current=new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Pilot","usage.json"));
    private readonly string path;private readonly Func<string> day;
    /// <summary>Creates a ledger whose day may be deterministic in tests.</summary>
    public UsageLedger(string file,Func<string>? date=null)
    {path=file;day=date??(()=>TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Pacific Standard Time").ToString("yyyy-MM-dd"));}
    /// <summary>Returns today's usage, creating a fresh day when needed.</summary>
    public UsageState Read()
    {
        // A missing, unreadable or malformed file leaves state null, and null is treated as a
        // fresh day.
        UsageState? state=null;try{if(File.Exists(path))state=JsonSerializer.Deserialize<UsageState>(File.ReadAllText(path),Rules.Json);}catch{}
        // A stored cap from 1 to 10,000 is kept, even across days. Any other value, or no state at
        // all, falls back to 150.
        var cap=state?.Cap is{}value and>=1 and<=10000?value:150;
        // A new day, a negative count or missing models produce an empty record. This record is
        // returned but not written; the file changes only on the next SetCap or Reserve.
        if(state?.Day!=day()||state.Used<0||state.Models is null)return new(day(),cap,0,[]);
        return state;
    }
    private void Write(UsageState state){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);File.WriteAllText(path,JsonSerializer.Serialize(state,Rules.Json));}
    /// <summary>Changes the visible daily cap.</summary>
    public void SetCap(int cap){if(cap is<1 or>10000)throw new InvalidDataException("Daily cap must be 1–10,000 requests.");Write(Read() with{Cap=cap});}
    /// <summary>Reserves one request before making it; the cap therefore cannot be exceeded.</summary>
    public void Reserve(string model)
    {
        // Reading first applies the day reset, so the first request of a new day starts from zero.
        // At 150 of 150 the request is refused and nothing is written.
        var state=Read();if(state.Used>=state.Cap)throw new InvalidOperationException("Your local daily cap is reached. Saved macros still work.");
        // Updates the per-model count in the dictionary just read, then saves the whole state with
        // Used one higher.
        state.Models[model]=state.Models.GetValueOrDefault(model)+1;Write(state with{Used=state.Used+1});
    }
}
/// <summary>Loopback-only server for bundled web files.</summary>
public sealed class WebServer:IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, and the loopback address limits connections to this
    /// machine. The accept loop and every connection share the same token source.
    /// </summary>
    private readonly System.Net.Sockets.TcpListener listener=new(System.Net.IPAddress.Loopback,0);private readonly CancellationTokenSource stop=new();
    /// <summary>Base URL, for example http://127.0.0.1:12345/.</summary>
    public string Url{get;}
    /// <summary>Starts immediately on an OS-assigned free port.</summary>
    public WebServer(){listener.Start();Url="http://127.0.0.1:"+((System.Net.IPEndPoint)listener.LocalEndpoint).Port+"/";_=Accept();}
    /// <summary>
    /// Runs unawaited from the constructor. Each client is served on its own task, so a slow
    /// request does not hold up accepting the next one.
    /// </summary>
    private async Task Accept()
    {
        while(!stop.IsCancellationRequested)
        {
            // Dispose cancels the token and stops the listener, which ends a pending accept with
            // one of the two exceptions caught below.
            try{var client=await listener.AcceptTcpClientAsync(stop.Token);_=Serve(client);}
            catch(OperationCanceledException){break;}
            catch(ObjectDisposedException){break;}
        }
    }
    private async Task Serve(System.Net.Sockets.TcpClient client)
    {
        using(client)try{
            // Each connection gets at most 15 seconds, and it also ends when the server stops,
            // through the linked token.
            using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);deadline.CancelAfter(TimeSpan.FromSeconds(15));var ct=deadline.Token;
        var stream=client.GetStream();
        // Reads one byte at a time so that nothing past the blank line that ends the header is
        // consumed.
        var header=new List<byte>();var one=new byte[1];
        // If no blank line arrives within 8,192 bytes, parsing goes on with whatever bytes were
        // read.
        while(header.Count<8192)
        {
            if(await stream.ReadAsync(one,ct)==0)return;
            header.Add(one[0]);
            if(header.Count>=4&&header.TakeLast(4).SequenceEqual(new byte[]{13,10,13,10}))break;
        }
        var first=System.Text.Encoding.ASCII.GetString(header.ToArray()).Split("\r\n",StringSplitOptions.None)[0].Split(' ');
        // Any request line that is not a three-part GET gets 405.
        if(first.Length!=3||first[0]!="GET"){await Write(stream,405,"text/plain","GET only"u8.ToArray(),ct);return;}
        // Drops the query string and maps the root path to index.html.
        var resource=first[1].Split('?')[0];if(resource=="/")resource="/index.html";
        string[] allowed=["/index.html","/app.js","/core.js","/quiz.js","/macro-ai.js","/usage.js","/jev.js","/style.css"];
        // Only these exact names pass, so any other path never reaches the resource lookup.
        if(!allowed.Contains(resource)){await Write(stream,404,"text/plain","Not found"u8.ToArray(),ct);return;}
        // "/app.js" becomes the manifest name "web.app.js". A listed file that is not embedded
        // gets 404 on the next line.
        using var file=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("web."+resource[1..]);
        if(file is null){await Write(stream,404,"text/plain","Not found"u8.ToArray(),ct);return;}
        using var memory=new MemoryStream();await file.CopyToAsync(memory,ct);
        // Files ending in .js or .css get their own types, and everything else listed, which is
        // only index.html, is served as HTML.
        var type=resource.EndsWith(".js")?"text/javascript":resource.EndsWith(".css")?"text/css":"text/html";
        await Write(stream,200,type,memory.ToArray(),ct);
        }
        catch(IOException){}catch(OperationCanceledException){}catch(System.Net.Sockets.SocketException){}
    }
    private static async Task Write(Stream stream,int status,string type,byte[] body,CancellationToken ct)
    {
        // The status text is "OK" for 200 and "Error" for any other code. Content-Length and
        // Connection: close mark one complete response per connection.
        var head=System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status==200?"OK":"Error")}\r\nContent-Type: {type}; charset=utf-8\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head,ct);await stream.WriteAsync(body,ct);
    }
    /// <summary>Stops the listener.</summary>
    public void Dispose(){stop.Cancel();listener.Stop();stop.Dispose();}
}
