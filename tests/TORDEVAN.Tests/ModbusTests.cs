using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

// dxmodslav (003) is the device for veldevan (020): both run from bin/ against a private broker.
public class ModbusTests
{
    private const string MasterCsv = "disable,name,description,address,type,length,default,scale,addressEx\n"
        + ",c1,,0,bool,1,,1,0\n,d1,,1,bool,1,,1,1\n,i1,,2,int16,1,,1,3\n,h1,,3,int16,1,,1,4\n,f1,,10,real32,2,,1,4\n,n1,,20,int32,2,,1,4\n,x1,,30,int32,2,,10,4\n";
    private const string SlaveCsv = "disable,name,description,address,stationID,type,length,default,scale,addressEx\n"
        + ",c1,,0,1,bool,1,,1,0\n,d1,,1,1,bool,1,,1,1\n,i1,,2,1,int16,1,,1,3\n,h1,,3,1,int16,1,,1,4\n,f1,,10,1,real32,2,,1,4\n,n1,,20,1,int32,2,,1,4\n";

    private static (ModuleProcess slave, ModuleProcess master) Start(Broker broker, int slavePort, string masterTasks, string masterRows = "", string slaveRows = "")
    {
        var dir = TempDir.Create();
        var server = $"\"servers\": [ {{ \"url\": \"127.0.0.1:{broker.Port}\", \"project\": \"DEM0\" }} ]";
        File.WriteAllText(Path.Combine(dir, "dxmodslav.json"), $"{{ {server}, \"id\": \"slave\", \"task\": [ {{ \"id\": \"s1\", \"stationID\": 1, \"url\": {slavePort}, \"dataSort\": \"ABCD\", \"data\": [ {{ \"$csv\": \"dxmodslav.csv\" }} ] }} ] }}");
        File.WriteAllText(Path.Combine(dir, "dxmodslav.csv"), SlaveCsv + slaveRows);
        File.WriteAllText(Path.Combine(dir, "veldevan.json"), $"{{ {server}, \"id\": \"master\", \"update\": [ \"1000\" ], \"task\": [ {masterTasks} ] }}");
        File.WriteAllText(Path.Combine(dir, "veldevan.csv"), MasterCsv + masterRows);
        var slave = new ModuleProcess("dxmodslav", $"-s=c -c={dir}/dxmodslav.json");
        Assert.True(slave.WaitForOutput("Successfully loaded Modbus Slave"), slave.Output);
        return (slave, new ModuleProcess("veldevan", $"-s=c -c={dir}/veldevan.json"));
    }

    private static string MasterTask(string id, int port, string extra = "") =>
        $"{{ \"id\": \"{id}\", \"url\": \"127.0.0.1:{port}\", \"trigger\": 300, \"stationId\": 1, \"timeout\": 1000, \"dataFormat\": \"ABCD\"{extra}, \"data\": [ {{ \"$csv\": \"veldevan.csv\" }} ] }}";

    // Waits for a message that carries `tag` with `value` (compared as JSON text).
    // A UDP front end for the slave: each datagram (MBAP frame) goes to its Modbus TCP port, the answer goes back.
    private static UdpClient UdpRelay(int slavePort)
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            var buf = new byte[300];
            while (true)
            {
                var r = await udp.ReceiveAsync();
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(IPAddress.Loopback, slavePort);
                var s = tcp.GetStream();
                await s.WriteAsync(r.Buffer);
                await s.ReadExactlyAsync(buf, 0, 6);
                await s.ReadExactlyAsync(buf, 6, buf[4] << 8 | buf[5]);
                await udp.SendAsync(buf[..(6 + (buf[4] << 8 | buf[5]))], r.RemoteEndPoint);
            }
        });
        return udp;
    }

    [Fact]
    public void SlaveTagValuesAreRegistersTheMasterReadsOverTcpAndUdp()
    {
        using var broker = new Broker();
        var slavePort = Broker.FreePort();
        using var relay = UdpRelay(slavePort);
        using var listener = new Listener(broker.Port, "xda.json://#");
        var (slave, master) = Start(broker, slavePort,
            MasterTask("m1", slavePort) + "," + MasterTask("m2", ((IPEndPoint)relay.Client.LocalEndPoint).Port, ", \"udp\": true"));
        using (slave) using (master)
        {
            Assert.True(listener.Seen("master.m2.h1", "0"), master.Output);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            listener.Publish("xda.json://DEM0.tester.t1/DEM0/onchange",
                $"{{\"slave.s1.c1\":[[{now},true]],\"slave.s1.d1\":[[{now},true]],\"slave.s1.i1\":[[{now},-3]],\"slave.s1.h1\":[[{now},456]],\"slave.s1.f1\":[[{now},1.5]],\"slave.s1.n1\":[[{now},-70000]]}}").Wait();

            foreach (var m in new[] { "m1", "m2" })
                foreach (var (tag, value) in new[] { ("c1", "True"), ("d1", "True"), ("i1", "-3"), ("h1", "456"), ("f1", "1.5"), ("n1", "-70000") })
                    Assert.True(listener.Seen($"master.{m}.{tag}", value), $"master.{m}.{tag} != {value}\n{master.Output}");
            // a value outside the int16 row's range fails and is logged (not wrapped into the register)
            listener.Publish("xda.json://DEM0.tester.t1/DEM0/onchange", $"{{\"slave.s1.h1\":[[{now + 1},70000]]}}").Wait();
            Assert.True(slave.WaitForOutput("Tag: slave.s1.h1"), slave.Output);
        }
    }

    [Fact]
    public void MasterTagWriteReachesTheSlaveRegisterAndTag()
    {
        using var broker = new Broker();
        var slavePort = Broker.FreePort();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var (slave, master) = Start(broker, slavePort, MasterTask("m1", slavePort));
        using (slave) using (master)
        {
            Assert.True(listener.Seen("master.m1.h1", "0"), master.Output);
            // a write older than the master's last poll of the tag is dropped by the store: repeat it with fresh timestamps
            for (int i = 0; i < 10 && !listener.Messages.Any(m => m.payload.Contains("\"slave.s1.h1\"") && m.payload.Contains(",789]")); i++)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                listener.Publish("xda.json://DEM0/DEM0/master.m1.h1", $"{{\"master.m1.h1\":[[{now},789]]}}").Wait();
                listener.Publish("xda.json://DEM0/DEM0/master.m1.c1", $"{{\"master.m1.c1\":[[{now},true]]}}").Wait();
                listener.Publish("xda.json://DEM0/DEM0/master.m1.n1", $"{{\"master.m1.n1\":[[{now},-70000]]}}").Wait();
                listener.Publish("xda.json://DEM0/DEM0/master.m1.f1", $"{{\"master.m1.f1\":[[{now},-3.5]]}}").Wait();
                listener.Publish("xda.json://DEM0/DEM0/master.m1.x1", $"{{\"master.m1.x1\":[[{now},-50000]]}}").Wait();
                Thread.Sleep(1500);
            }

            Assert.True(listener.Seen("slave.s1.h1", "789"), slave.Output);
            Assert.True(listener.Seen("slave.s1.c1", "True"), slave.Output);
            Assert.True(listener.Seen("master.m1.h1", "789"), master.Output);
            // 32-bit values go out in the task's dataFormat (ABCD) word order, as the slave and the master's reads take them
            Assert.True(listener.Seen("slave.s1.n1", "-70000"), slave.Output);
            Assert.True(listener.Seen("slave.s1.f1", "-3.5"), slave.Output);
            Assert.True(listener.Seen("master.m1.n1", "-70000", fromModule: true), master.Output);
            Assert.True(listener.Seen("master.m1.x1", "-50000", fromModule: true), master.Output); // scale 10: -5000 in the register
        }
    }

    [Fact]
    public void MaxPollAboveTheRowCountStartsAndInt16WrittenWithInt32KeepsItsValue()
    {
        using var broker = new Broker();
        var slavePort = Broker.FreePort();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var (slave, master) = Start(broker, slavePort, MasterTask("m1", slavePort, ", \"maxPoll\": 100"), ",h2,,22,int16,1,,1,4\n", ",h2,,22,1,int16,1,,1,4\n");
        using (slave) using (master)
        {
            Assert.True(listener.Seen("master.m1.h1", "0"), master.Output);
            // n1 (int32 @20) and h2 (int16 @22) in one message go out as one block of three registers
            for (int i = 0; i < 10 && !listener.Messages.Any(m => m.payload.Contains("\"slave.s1.h2\"") && m.payload.Contains(",55]")); i++)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                listener.Publish("xda.json://DEM0.tester.t1/DEM0/onchange", $"{{\"master.m1.n1\":[[{now},-70000]],\"master.m1.h2\":[[{now},55]]}}").Wait();
                Thread.Sleep(1500);
            }

            Assert.True(listener.Seen("slave.s1.n1", "-70000"), slave.Output + master.Output);
            Assert.True(listener.Seen("slave.s1.h2", "55"), slave.Output + master.Output);
        }
    }
}
