/*
 * Plain mutable state holder: a started flag, an interval, and two concurrent queues of callbacks
 * taking an object, one synchronous and one returning Task.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using IniParser.Model;
using IniParser.Model.Configuration;
using IniParser.Parser;
using IniParser;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace TORDEVAN
{
    public class TriggerMonitor
    {
        public Boolean started = false;
        public int interval;
        public ConcurrentQueue<Action<Object>> callbacks;
        public ConcurrentQueue<Func<Object, Task>> asyncCallbacks;
    }
}
