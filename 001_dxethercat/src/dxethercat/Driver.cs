global using TORDEVAN;
global using System;
global using System.Threading;
global using Microsoft.Extensions.Hosting;
global using Microsoft.Extensions.Logging;
using EtherCAT.NET;
using EtherCAT.NET.Definitions;
using EtherCAT.NET.Extensions;
using EtherCAT.NET.Infrastructure;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace dxethercat;

#region 设备驱动
public class EtherCAT : DXDriver<EtherCATConfig, EtherCATConfigTask, EtherCATConfigJson, EtherCATConfigTaskJson>
{

    /// <summary>
    /// 缺省设备类型
    /// </summary>
    protected override ModuleType DEFAULT_MODULETYPE { get => ModuleType.EtherCAT; }

    /// <summary>
    /// 缺省AddinName
    /// </summary>
    protected override string DEFAULT_ADDINNAME { get => "EtherCAT"; }

    /// <summary>
    /// CSV缺省内容
    /// </summary>
    protected override string CSV_DEFAULT_CONTENT { get => "name,desc,address,subIndex,channel,dataType\n\"Temperature\",\"\",\"0x6000\",1,\"double\""; }

    public EtherCAT(CommandLineOption _cmdline, ILogger<EtherCAT> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
    {
       
    }
    

    /// <summary>
    /// 基于device的任务线程构造
    /// 主对api的读写都在thead线程中，对于慢速的PLC可以起到缓冲作用
    /// </summary>
    /// <param name="client"></param>
    protected override void IOBuilder(dynamic? client, EtherCATConfigTask task, CancellationToken token)
    {
        // 启动thread任务 
        TriggerTask(task, token, () =>
        {
            Read(task, client, token);
        });

        WriteProcess(task, token, (Dictionary<string, object> name2value) =>
        {
            Write(task, client, name2value, token);
        });

    }

    /// <summary>
    /// device任务线程启动控制（可以重载）
    /// 返回true，正常启动
    /// 返回false，启动失败
    /// 说明：启动task主要是创建thread，也可以用来探测设备状态
    /// </summary>
    /// <param name="x"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    protected override bool StartTask(EtherCATConfigTask x, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(x.url) == false)
        {
            if (x.url.Contains("localhost", StringComparison.InvariantCultureIgnoreCase))
            {
                var host = Dns.GetHostAddresses("localhost");
                foreach (var ip in host)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        x.url = x.url.Replace("localhost", ip.ToString());
                    }
                }
            }

            ConnectTcp(x, token);
        }
        else
            status.LogWarning("Failed to load EtherCAT Master " + x.id + ". URL is not configured.");


        return true;
    }

    #region 初始化
    private readonly System.Collections.Concurrent.ConcurrentBag<EcMaster> masters = new();


    void ConnectTcp(EtherCATConfigTask device, CancellationToken token)
    {
        var url = device.url;
        var esiDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"ESI");
        Directory.CreateDirectory(esiDirectoryPath);

        var loggerFactory = LoggerFactory.Create(loggingBuilder => loggingBuilder.SetMinimumLevel(LogLevel.Debug).AddConsole());
        var logger = loggerFactory.CreateLogger("EtherCAT Master");
        var settings = new EcSettings(10, esiDirectoryPath, url);

        try
        {
            var rootSlave = EcUtilities.ScanDevices(settings.InterfaceName, null);
            rootSlave.Descendants().ToList()
                .ForEach(slave => EcUtilities.CreateDynamicData(settings.EsiDirectoryPath, slave));

            var slaves = rootSlave.Descendants().ToList();

            if(string.IsNullOrWhiteSpace(device.root))
                device.rootIndex = 0;
            else
            {
                for(int i =0;i<slaves.Count;i++)
                {
                    if (slaves[i].DynamicData.Name == device.root)
                    {
                        device.rootIndex = i;
                    }
                }
            }

            var master = new EcMaster(settings, logger);
            masters.Add(master);
            master.Configure(slaves[device.rootIndex]);
            IOBuilder(master, device, token);
            
            status.LogSuccess($"Successfully loaded EtherCAT Master {device.id} at URL: {device.url}.");
        }
        catch (Exception exception)
        {
            status.LogError(exception.Message);
        }
    }


    #endregion
    #region 数据读取
    private void Read(EtherCATConfigTask device, EcMaster master, CancellationToken token)
    {
        try
        {
            foreach (var item in device.dataVal)
            {
                try
                {
                    if (string.Compare("bool", item.type, true) == 0 || string.Compare("boolean", item.type, true) == 0)
                    {
                        byte[] data = new byte[2];
                        EcUtilities.SdoRead(master.Context, (ushort)(device.rootIndex + 1),
                            Convert.ToUInt16(item.address.Replace("0x", ""), 16), item.subIndex,
                            ref data);

                        var val = BitConverter.ToBoolean(data, 0);
                        TagData result = new TagData(item.name, DateTime.Now, val);

                        SetTag(result);
                    }
                    else if (string.Compare("double", item.type, true) == 0)
                    {
                        byte[] data = new byte[8];
                        EcUtilities.SdoRead(master.Context, (ushort)(device.rootIndex + 1),
                            Convert.ToUInt16(item.address.Replace("0x", ""), 16), item.subIndex,
                            ref data);

                        var val = BitConverter.ToDouble(data, 0);
                        TagData result = new TagData(item.name, DateTime.Now, val);

                        SetTag(result);
                    }
                    else if (string.Compare("int16", item.type, true) == 0 || string.Compare("short", item.type, true) == 0)
                    {
                        byte[] data = new byte[2];
                        EcUtilities.SdoRead(master.Context, (ushort)(device.rootIndex + 1),
                            Convert.ToUInt16(item.address.Replace("0x", ""), 16), item.subIndex,
                            ref data);

                        var val = BitConverter.ToInt16(data, 0);
                        TagData result = new TagData(item.name, DateTime.Now, val);

                        SetTag(result);
                    }
                    else if (string.Compare("int32", item.type, true) == 0 || string.Compare("int", item.type, true) == 0)
                    {
                        byte[] data = new byte[4];
                        EcUtilities.SdoRead(master.Context, (ushort)(device.rootIndex + 1),
                            Convert.ToUInt16(item.address.Replace("0x", ""), 16), item.subIndex,
                            ref data);

                        var val = BitConverter.ToInt32(data, 0);
                        TagData result = new TagData(item.name, DateTime.Now, val);

                        SetTag(result);
                    }
                    else if (string.Compare("int64", item.type, true) == 0 || string.Compare("long", item.type, true) == 0)
                    {
                        byte[] data = new byte[8];
                        EcUtilities.SdoRead(master.Context, (ushort)(device.rootIndex + 1),
                            Convert.ToUInt16(item.address.Replace("0x", ""), 16), item.subIndex,
                            ref data);

                        var val = BitConverter.ToInt64(data, 0);
                        TagData result = new TagData(item.name, DateTime.Now, val);

                        SetTag(result);
                    }
                    else if (string.Compare("uint16", item.type, true) == 0 || string.Compare("ushort", item.type, true) == 0)
                    {
                        byte[] data = new byte[2];
                        EcUtilities.SdoRead(master.Context, (ushort)(device.rootIndex + 1),
                            Convert.ToUInt16(item.address.Replace("0x", ""), 16), item.subIndex,
                            ref data);

                        var val = BitConverter.ToUInt16(data, 0);
                        TagData result = new TagData(item.name, DateTime.Now, val);

                        SetTag(result);
                    }
                    else if (string.Compare("uint32", item.type, true) == 0 || string.Compare("uint", item.type, true) == 0)
                    {
                        byte[] data = new byte[4];
                        EcUtilities.SdoRead(master.Context, (ushort)(device.rootIndex + 1),
                            Convert.ToUInt16(item.address.Replace("0x", ""), 16), item.subIndex,
                            ref data);

                        var val = BitConverter.ToUInt32(data, 0);
                        TagData result = new TagData(item.name, DateTime.Now, val);

                        SetTag(result);
                    }
                    else if (string.Compare("uint64", item.type, true) == 0 || string.Compare("ulong", item.type, true) == 0)
                    {
                        byte[] data = new byte[8];
                        EcUtilities.SdoRead(master.Context, (ushort)(device.rootIndex + 1),
                            Convert.ToUInt16(item.address.Replace("0x", ""), 16), item.subIndex,
                            ref data);

                        var val = BitConverter.ToUInt64(data, 0);
                        TagData result = new TagData(item.name, DateTime.Now, val);

                        SetTag(result);
                    }
                }
                catch (Exception exception)
                {
                    status.LogError(exception.Message);
                }
            }

           
        }
        catch (Exception exception)
        {
            status.LogError(exception.Message);
        }
    }
    #endregion

    #region 写入数据
    private void Write(EtherCATConfigTask task, EcMaster master, Dictionary<string, object> name2value, CancellationToken token)
    {
        // 首先查询是否符合条件的数
        var values = task.dataVal.Where(x => name2value.ContainsKey(x.name)).ToList();

        // 检查列表不为空
        if (values.Any())
        {
            try
            {
                values.ForEach((item) =>
                {
                    // the object's value in its CSV type (as Read decodes it), not its JSON text
                    var v = name2value[item.name];
                    object b = item.type.ToLower() switch
                    {
                        "bool" or "boolean" => Convert.ToBoolean(v), "double" => Convert.ToDouble(v),
                        "int16" or "short" => Convert.ToInt16(v), "int32" or "int" => Convert.ToInt32(v), "int64" or "long" => Convert.ToInt64(v),
                        "uint16" or "ushort" => Convert.ToUInt16(v), "uint32" or "uint" => Convert.ToUInt32(v), "uint64" or "ulong" => Convert.ToUInt64(v),
                        _ => JsonSerializer.SerializeToUtf8Bytes(v)
                    };
                    List<object> data = new List<object>();
                    data.Add(b);

                    EcUtilities.SdoWrite(master.Context, (ushort)(task.rootIndex + 1),
                        Convert.ToUInt16(item.address.Replace("0x", ""), 16), item.subIndex,
                        data);
                });
            }
            catch (Exception exception)
            {
                status.LogError(exception.Message);
            }
        }
    }
    #endregion

    #region 设备结束函数
    protected override void StopDevices()
    {
        while (masters.TryTake(out var master)) master.Dispose();
    }

    #endregion
}
#endregion
