using dxmemobus;

await TORDEVAN.Common.CreateHostBuilder<MemobusMaster>(args).Build().RunAsync();
