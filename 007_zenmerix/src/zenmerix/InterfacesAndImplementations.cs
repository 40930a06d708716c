/*
 * Declares IPrototype<T>, whose single Clone method returns a T, so callers get a typed copy
 * without casting.
 */
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Net.Sockets;

namespace TORDEVAN
{
	#region interfaces and classes

	/// <summary>
	/// for deep cloning
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public interface IPrototype<T>
	{
		T Clone();
	}

	#endregion
}
