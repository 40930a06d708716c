/*
 * Starts the module host with MemobusMaster as driver and default config.
 */
using dxmemobus;

await TORDEVAN.Module.Start<MemobusMaster>(MemobusConfigJson.Default(), "performs read/write data from/to Yaskawa MEMOBUS device(s) for TORDEVAN project.", args);
