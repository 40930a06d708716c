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
	}
	#endregion
}
