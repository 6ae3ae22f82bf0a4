using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Each test starts the built program as `make run` does (the stand-ins come through
// LD_LIBRARY_PATH) and talks to it as a POS does. The ports are fixed: the tests stay in this one
// class, which xunit runs one test at a time.
public class JobTests : IDisposable
{
    const string Program = "../../../../src/bin/Debug/net10.0/dramemex.dll";
    readonly Process program;
    readonly StringBuilder log = new StringBuilder();

    public JobTests()
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, Program))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        program = Process.Start(start)!;
        program.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        program.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        program.BeginOutputReadLine();
        program.BeginErrorReadLine();
        WaitFor("Puerto 7070 en escucha");
        WaitFor("Puerto 7077 en escucha");
    }

    public void Dispose()
    {
        if (!program.HasExited)
            program.Kill();
        program.WaitForExit();
    }

    string Log
    {
        get { lock (log) return log.ToString(); }
    }

    void WaitFor(string text)
    {
        var until = DateTime.Now.AddSeconds(20);
        while (!Log.Contains(text))
        {
            Assert.True(DateTime.Now < until, "'" + text + "' no llego; log:\n" + Log);
            Thread.Sleep(50);
        }
    }

    static string Send(int port, string line, string from = "127.0.0.1")
    {
        using var client = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0));
        client.Connect("127.0.0.1", port);
        client.ReceiveTimeout = 20000;
        var stream = client.GetStream();
        stream.Write(Encoding.ASCII.GetBytes(line + "\r\n"));
        return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
    }

    // A client that resets the connection before it sends (no line) or instead of reading the answer.
    static void SendAndReset(int port, string line)
    {
        using var client = new TcpClient("127.0.0.1", port);
        if (line != null)
            client.GetStream().Write(Encoding.ASCII.GetBytes(line + "\r\n"));
        client.Client.Close(0);
    }

    static void Ip(string args)
    {
        using var ip = Process.Start("ip", args);
        ip.WaitForExit();
    }

    [Fact]
    public void StartActivatesThePinpad()
    {
        Assert.Contains("PCL Abierto!!!", Log);
        Assert.Contains("Se activo Dispositivo", Log);
    }

    [Fact]
    public void RequestsGoToTheBridgeOfTheirType()
    {
        SendAndReset(7070, null);
        SendAndReset(7070, "REQUEST:BIN|00|");
        Assert.Equal("REQUEST:BIN|01|", Send(7070, "REQUEST:BIN|01|"));
        Assert.Contains("RX1 (1080) : [REQUEST:BIN|01|]", Log);
        Assert.Equal("REQUEST:XYZ|02|", Send(7070, "REQUEST:XYZ|02|"));
        Assert.Contains("RX1 (1081) : [REQUEST:XYZ|02|]", Log);
    }

    [Fact]
    public void SaleIsAcknowledgedToThePinpad()
    {
        Assert.Equal("REQUEST:TR0|MONTO:100|", Send(7070, "REQUEST:TR0|MONTO:100|"));
        WaitFor("pinpad 1080: [0026|REQUEST:TR1|RESULTADO:00|]");
    }

    [Fact]
    public void CancelGoesOnlyThrough7077()
    {
        SendAndReset(7077, null);
        SendAndReset(7077, "REQUEST:CAN|00|");
        Assert.Equal("REQUEST:CAN|03|", Send(7077, "REQUEST:CAN|03|"));
        Assert.Contains("RX (1090) : [REQUEST:CAN|03|]", Log);
        Assert.StartsWith("RESPONSE:TR0|RESULT:-9|", Send(7077, "REQUEST:TR0|04|"));
        Assert.StartsWith("RESPONSE:TR0|RESULT:-8|", Send(7070, "REQUEST:CAN|05|"));
    }

    [Fact]
    public void BridgeThatCantBeMadeAnswersConnectionError()
    {
        var holder = new TcpListener(IPAddress.Any, 1081);
        holder.Start();
        try
        {
            Assert.Equal("RESPONSE:TR0|RESULT:-5|ERROR CONEXION", Send(7070, "REQUEST:XYZ|06|"));
        }
        finally
        {
            holder.Stop();
        }
    }

    [Fact]
    public void TildeStopsEachServerThenTheProcess()
    {
        // Another host (an address of this namespace that the program did not see at its start)
        // may not stop the component: a "~" from it goes to the pinpad like any other character.
        Ip("addr add 10.9.9.9/32 dev lo");
        try
        {
            Assert.Equal("REQUEST:XYZ|~|", Send(7070, "REQUEST:XYZ|~|", "10.9.9.9"));
            Assert.StartsWith("RESPONSE:TR0|RESULT:-9|", Send(7077, "REQUEST:XYZ|~|", "10.9.9.9"));
        }
        finally
        {
            Ip("addr del 10.9.9.9/32 dev lo");
        }
        Send(7070, "~");
        WaitFor("Se cerro el servicio PCL");
        Assert.False(program.HasExited);
        Send(7077, "~");
        Assert.True(program.WaitForExit(10000));
    }
}
