// Stand-in for the MSFS SDK's SimConnect class (Microsoft.FlightSimulator.SimConnect.dll) and for the
// simulator it talks to, which can't be had here. It keeps the simulation variables in memory:
// SetDataOnSimObject writes a struct's fields into its definition's variables in order, and
// ReceiveMessage delivers each active request as its registered struct filled from them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;

        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);

        public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;
        // The simulator of this stand-in never quits.
#pragma warning disable CS0067
        public event RecvQuitEventHandler? OnRecvQuit;
#pragma warning restore CS0067

        /// <summary>
        /// The simulation's variables by name. The simulator's side: only tests set and read them.
        /// </summary>
        public static ConcurrentDictionary<string, object> Variables { get; } = new();

        private readonly Dictionary<Enum, List<string>> definitions = new();
        private readonly Dictionary<Enum, Type> structs = new();
        private readonly ConcurrentDictionary<Enum, Enum> requests = new();

        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle? hEventHandle, uint ConfigIndex)
        {
        }

        public void AddToDataDefinition(Enum DefineID, string DatumName, string? UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            if (!definitions.TryGetValue(DefineID, out List<string>? names))
                definitions[DefineID] = names = new();
            names.Add(DatumName);
        }

        public void RegisterDataDefineStruct<T>(Enum dwID) => structs[dwID] = typeof(T);

        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            if (Period == SIMCONNECT_PERIOD.NEVER)
                requests.TryRemove(RequestID, out _);
            else
                requests[RequestID] = DefineID;
        }

        public void SetDataOnSimObject(Enum DefineID, uint ObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet)
        {
            FieldInfo[] fields = pDataSet.GetType().GetFields();
            List<string> names = definitions[DefineID];
            for (int i = 0; i < names.Count; i++)
                Variables[names[i]] = fields[i].GetValue(pDataSet)!;
        }

        public void ReceiveMessage()
        {
            foreach ((Enum request, Enum definition) in requests)
            {
                object data = Activator.CreateInstance(structs[definition])!;
                FieldInfo[] fields = data.GetType().GetFields();
                List<string> names = definitions[definition];
                for (int i = 0; i < names.Count; i++)
                {
                    Type type = fields[i].FieldType;
                    object value = Variables.TryGetValue(names[i], out object? set) ? set : (type == typeof(string) ? string.Empty : 0.0);
                    fields[i].SetValue(data, Convert.ChangeType(value, type));
                }
                OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA
                {
                    dwRequestID = Convert.ToUInt32(request),
                    dwData = new[] { data },
                });
            }
        }

        public void Dispose()
        {
            requests.Clear();
        }
    }

    public class SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public object[] dwData = Array.Empty<object>();
    }

    // The values are the SDK's, so that code built against this stand-in passes the same numbers.
    public enum SIMCONNECT_DATATYPE
    {
        FLOAT64 = 4,
        STRING256 = 9,
    }

    public enum SIMCONNECT_PERIOD
    {
        NEVER = 0,
        VISUAL_FRAME = 2,
        SECOND = 4,
    }

    public enum SIMCONNECT_DATA_REQUEST_FLAG
    {
        DEFAULT = 0,
    }

    public enum SIMCONNECT_DATA_SET_FLAG
    {
        DEFAULT = 0,
    }
}
