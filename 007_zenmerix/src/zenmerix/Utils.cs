/*
 * Numbers module kinds in ModuleType: FromDB, Invalid and Unknown sit below Memory at zero, 1
 * through 8 form the built-in block, and add-in and driver kinds start at 100.
 */
using System;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TORDEVAN
{
	#region enumerations

	public enum ModuleType
	{
		FromDB = -3,
		Invalid = -2,
		Unknown = -1,
		Memory = 0,
		/// <summary>
		/// _BuiltInFirst and _BuiltInLast bracket the built-in kinds; Config shares value 1 with
		/// _BuiltInFirst, so converting 1 to text may give either name.
		/// </summary>
		_BuiltInFirst = 1,
		Config = _BuiltInFirst,
		Log = 2,
		Alarm = 3,
		Purge = 4,
		Output = 5,
		IO = 6,
		Script = 7,
		_BuiltInLast = 8,
		Addin = 100,
		DRIVER = 101,
		Driver = 102,
		DRIVER_HTTP = 103,
		DIAL = 104,
		SNMP = 105,
		EtherCAT = 106,
		BeckhoffADS = 107,
		MODBUS_SLAVE = 108,
		MODULE_BACNET = 109,
		PLANT_IO = 110,
		InputOutput = 111,
		ClientMaster = 112,
		Client = 113,
		Slave = 114,
		Server = 115,
		Subject = 116,
		DATA_ACQUISITION = 117,
		iec61850 = 118,
		native = 119,
		Default = 120,
		TORDEVAN = 121,
		AuxillaryType = 122,
		Collector = 123,
		Logger = 124,
		HISTORIAN = 125,
		HISAGG = 126,
		Database = 127,
		SCRIPT = 128,
		web = 129,
		forward = 130,
		Manager = 131,
	}
	#endregion
}
