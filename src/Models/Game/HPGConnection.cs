/*
 * Runs a request and answer exchange with the HPG-Mission add-on through SimConnect local
 * variables. The client writes a mission type, a location and a propose command, then reads the
 * add-on's answer from a data block it requests at regular intervals. Connect starts that request,
 * and each update goes to ReceiveSimConnectData, which keeps a handshake on SERVICE_CONNECTED and
 * marks the stored CurrentProposal as completed or failed. HandleMissionProposal polls that shared
 * proposal once a second until it ends or 30 seconds pass. HandleMissionDispatch reuses a matching
 * completed proposal or proposes again before writing the dispatch flag, and the static DBG_
 * commands act on the most recently built instance.
 */
using Microsoft.FlightSimulator.SimConnect;
using Serilog;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FenvaTia.NET.Models.DTO;
using FenvaTia.NET.Services;
using ErrorMessage = FenvaTia.NET.Events.Socket.ErrorMessageEventData;
using Mission = FenvaTia.NET.Models.DTO.DispatchApi.Mission;

namespace FenvaTia.NET.Models.Game
{
    /// <summary>
    /// The async handlers read the state below, and the SimConnect receive path updates it through
    /// ReceiveSimConnectData, so an instance does nothing useful until the caller routes HPG_RX
    /// data there.
    /// </summary>
    public class HPGConnection
    {
        /// <summary>
        /// Becomes true when an update reads SERVICE_CONNECTED as 2. It becomes false after
        /// Disconnect, or once more than ConnectionTimeoutLimit updates in a row still read 1.
        /// </summary>
        public bool IsHPGConnected { get; private set; } = false;

        /// <summary>
        /// Gates PingServiceConnected. Connect sets it and Disconnect clears it, so no pings are
        /// written before the first Connect.
        /// </summary>
        private bool ShouldConnect = false;
        /// <summary>
        /// Upper bound for the poll loop in HandleMissionProposal. The loop checks once a second,
        /// so this allows about thirty checks.
        /// </summary>
        private TimeSpan HPGProposalTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Counts data updates, not seconds: the link counts as lost on the seventh consecutive
        /// update that still reads the client's own 1, because 7 &gt; 6.
        /// </summary>
        private int ConnectionTimeoutLimit = 6;
        /// <summary>
        /// Grows by one for each update that reads 1 and drops to 0 when the add-on answers with 2.
        /// </summary>
        private int ConnectionTimeout = 0;

        private readonly SimConnect SimConnect;

        /// <summary>
        /// Latest HPG_RX block. Every field is 0 until the first update arrives, so debug commands
        /// that check varProposeCommand see 0 before any data.
        /// </summary>
        private HPGDataRX LastReceivedData;
        /// <summary>
        /// The proposal in flight, or the last one that finished. The async handlers write it, and
        /// so does CheckHPGProposalData on the receive path. A completed proposal stays here until
        /// a dispatch or a timeout clears it.
        /// </summary>
        private HPGMissionProposal CurrentProposal = null;

        /// <summary>
        /// These fields are static so the console commands below, which have no instance, can reach
        /// them; every instance shares them.
        /// </summary>
        private static bool DBG_SendServiceConnectionPing = true;
        private static bool DBG_DumpReceivedData = false;
        /// <summary>
        /// Each constructor call overwrites this, so the debug commands always act on the last
        /// HPGConnection built.
        /// </summary>
        private static HPGConnection DBG_Instance = null;

        /// <summary>
        /// Registers both the read and the write data definitions before any request or write can
        /// use them. Both registration methods return early when simConnect is null.
        /// </summary>
        public HPGConnection(SimConnect simConnect)
        {
            Log.Verbose("Initializing new instance of type {type}", nameof(HPGConnection));
            DBG_Instance = this;
            SimConnect = simConnect;
            RegisterSimConnectRX();
            RegisterSimConnectTX();
        }

        /// <summary>
        /// Starts the periodic HPG_RX request. IsHPGConnected is not set here; it comes from the
        /// handshake in CheckServiceConnectedPing once replies arrive.
        /// </summary>
        public void Connect()
        {
            ShouldConnect = true;
            // With period VISUAL_FRAME, interval 9 makes SimConnect skip nine frames between
            // sends, so data arrives every tenth frame. Limit 0 keeps the request running until
            // Disconnect resends it.
            SimConnect.RequestDataOnSimObject(
                    MSFSConnection.DATA_REQUESTS.REQUEST_HPG_RX,
                    MSFSConnection.DEFINITIONS.HPG_RX,
                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    SIMCONNECT_PERIOD.VISUAL_FRAME,
                    SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                    0, // Origin
                    9,
                    0  // Limit
                );
        }

        public void Disconnect()
        {
            try
            {
                // Resending the same request ID with period NEVER stops the stream that Connect
                // started.
                SimConnect.RequestDataOnSimObject(
                    MSFSConnection.DATA_REQUESTS.REQUEST_HPG_RX,
                    MSFSConnection.DEFINITIONS.HPG_RX,
                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    SIMCONNECT_PERIOD.NEVER,
                    SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                    0, // Origin
                    9,
                    0  // Limit
                );
            }
            catch (COMException)
            {
                // ignore attempts to de-register data request if SimConnect pipe is already closed
            }
            // Clearing both flags stops further pings and makes new proposals and dispatches
            // return at their connection checks.
            ShouldConnect = false;
            IsHPGConnected = false;
        }

        /// <summary>
        /// Call HPG-Mission propose a spawining area around the given location adhering to given range bounds if possible and wait for the result
        /// </summary>
        /// <param name="proposal">Location and optional range to propose to HPG</param>
        /// <param name="callback">Function to be called once the result is ready</param>
        /// <returns>Location and optional error message. Note: if an error is returned, the location is the last valid one.</returns>
        internal async Task<HPGProposalResult> HandleMissionProposal(HPGMissionProposal proposal, Action<HPGProposalResult> callback)
        {
            // Every exit below both invokes callback (if given) and returns the same result
            // object, so callers may use either.
            if (!IsHPGConnected)
            {
                var result = new HPGProposalResult
                {
                    Error = "HPG not connected"
                };
                callback?.Invoke(result);
                return result;
            }

            // Only one proposal may be in flight at a time. A proposal that is stored but neither
            // completed nor failed blocks new ones until it ends. A timeout clears it.
            if (CurrentProposal is not null && !CurrentProposal.Completed && !CurrentProposal.Error)
            {
                Log.Warning("Discarding proposal {@proposal}, HPG is busy", proposal);
                var result = new HPGProposalResult
                {
                    Error = "HPG is busy"
                };
                callback?.Invoke(result);
                return result;
            }

            // The caller's object itself becomes CurrentProposal, so CheckHPGProposalData later
            // rewrites this very object's Location, Relevant, Completed and Error fields.
            CurrentProposal = proposal;
            Log.Information("Proposing {@proposal} to HPG", proposal);

            // Only missionType[0] is sent. Each send method also returns without writing if
            // IsHPGConnected has dropped since the check above.
            SendMissionType(proposal.MissionType);
            // The proposal's QueryRange is passed on as the search radius.
            SendMissionLocation(proposal.Location.Latitude, proposal.Location.Longitude, proposal.QueryRange);
            // The command is written one second after the type and location. Started is set only
            // after the command, so CheckHPGProposalData ignores the updates that arrive before
            // then.
            await Task.Delay(TimeSpan.FromSeconds(1));
            SendProposeCommand();
            CurrentProposal.Started = true;
            Log.Debug("Proposal sent, waiting for result...");

            // Polls against the wall clock once a second, so the 30 s limit gives about thirty
            // checks.
            var start = DateTime.Now;
            while (DateTime.Now - start < HPGProposalTimeout)
            {
                // Error is checked before Completed, so if both become set across separate
                // updates, the failure wins.
                if (CurrentProposal.Error)
                {
                    Log.Warning("Proposal {@proposal} returned no location", CurrentProposal);
                    // Started is cleared, but the proposal stays stored with Error set. That
                    // passes the busy check for the next proposal and lets HandleMissionDispatch
                    // detect the failure.
                    CurrentProposal.Started = false;
                    var result = new HPGProposalResult
                    {
                        Error = "no location found"
                    };
                    callback?.Invoke(result);
                    return result;
                }

                if (CurrentProposal.Completed)
                {
                    Log.Debug("Proposal {@proposal} returned vaild location", CurrentProposal);
                    CurrentProposal.Started = false;
                    // proposal.Location now holds the accident coordinates copied in by
                    // CheckHPGProposalData, not the ones sent. POSITION_AMENDED travels in the
                    // Error field but accompanies a valid location.
                    var result = new HPGProposalResult
                    {
                        Latitude = proposal.Location.Latitude,
                        Longitude = proposal.Location.Longitude,
                        Error = proposal.Relevant ? "POSITION_AMENDED" : null
                    };
                    callback?.Invoke(result);
                    return result;
                }

                await Task.Delay(TimeSpan.FromSeconds(1));
            }

            Log.Warning("Proposal {@proposal} timed out", proposal);
            // Clearing the field frees the busy check, and HandleMissionDispatch treats the null
            // that follows as a failed proposal.
            CurrentProposal = null;
            {
                var result = new HPGProposalResult
                {
                    Error = "HPG timeout",
                };
                callback?.Invoke(result);
                return result;
            }
        }

        /// <summary>
        /// Dispatch a mission, proposing its location again first if it doesn't match the current proposal
        /// </summary>
        /// <param name="mission">Mission with location and HPG data to propose and dispatch</param>
        /// <returns>Null if successful, error message if something didn't work (i.e. the proposal failed).</returns>
        internal async Task<ErrorMessage> HandleMissionDispatch(Mission mission)
        {
            // Without a connection this returns null, which is the same value as success, and
            // nothing is written to the add-on.
            if (!IsHPGConnected)
            {
                return null;
            }

            // A stored proposal is reused only if it completed and its coordinates equal the
            // mission's exactly as doubles. After completion those are the add-on's accident
            // coordinates, so the mission must carry the returned values unchanged to avoid a
            // second proposal.
            if (CurrentProposal is null || !CurrentProposal.Completed || CurrentProposal.Location.Latitude != mission.HPGScenarioData.Latitude || CurrentProposal.Location.Longitude != mission.HPGScenarioData.Longitude)
            {
                Log.Warning("Mission {@mission} location does not match proposal {@proposal}", mission, CurrentProposal);
                // QueryRange is written to VAR_PROPOSED_RNG_M, so this is a 10 m search around the
                // mission point, against the 200 m default of the debug command.
                var proposal = new HPGMissionProposal
                {
                    MissionType = mission.HPGScenarioData.MissionType,
                    Location = new Location { Latitude = mission.HPGScenarioData.Latitude, Longitude = mission.HPGScenarioData.Longitude },
                    QueryRange = 10 // short range for location that's nearby already
                };
                var result = await HandleMissionProposal(proposal, null);
                // Success is judged from CurrentProposal rather than result: a timeout leaves it
                // null, and a no-location answer leaves Error set.
                if (CurrentProposal is null || CurrentProposal.Error)
                {
                    Log.Error("Mission {@mission} proposal failed: {error}", mission, result.Error);
                    return new ErrorMessage
                    {
                        Error = "hpg proposal failed"
                    };
                }
                else
                {
                    Log.Warning("New proposal for mission {@mission}: {@proposal}", mission, CurrentProposal);
                }
            }

            Log.Information("Dispatching {@mission} to HPG", mission);
            // The flag is written first and the proposal cleared afterwards, so the next dispatch
            // finds nothing to match and always proposes again.
            SendDispatch();
            CurrentProposal = null;

            return null;
        }

        /// <summary>
        /// Runs on every HPG_RX update. VAR_PROPOSE_COMMAND is read back from the add-on: 0 means a
        /// location was found and -1 means none was found. Other values, such as the 1 this client
        /// writes, mean the request is still pending. A completed proposal is left as it is, so later
        /// updates don't compare the accident location with itself.
        /// </summary>
        private void CheckHPGProposalData()
        {
            // Started stays false until SendProposeCommand has run, so a 0 left from an earlier
            // exchange is not taken as this proposal's answer during the one-second wait.
            if (CurrentProposal == null || !CurrentProposal.Started || CurrentProposal.Completed)
            {
                return;
            }
            
            if (LastReceivedData.varProposeCommand == 0)
            {
                // HPG found location
                Log.Debug("VAR_PROPOSE_COMMAND = 0: Location found");
                // Must run before Location is overwritten on the next line. A move of more than
                // 0.0015 degrees on either axis, about 170 m of latitude, counts as relevant. For
                // example, a proposed 47.0000 against an accident at 47.0020 differs by 0.0020, so
                // the caller gets POSITION_AMENDED.
                CurrentProposal.Relevant = Math.Abs(CurrentProposal.Location.Latitude - LastReceivedData.accidentLat) > 0.0015
                                        || Math.Abs(CurrentProposal.Location.Longitude - LastReceivedData.accidentLng) > 0.0015;
                CurrentProposal.Location = new Location { Latitude = LastReceivedData.accidentLat, Longitude = LastReceivedData.accidentLng };
                CurrentProposal.Completed = true;
            }
            else if (LastReceivedData.varProposeCommand == -1)
            {
                Log.Debug("VAR_PROPOSE_COMMAND = -1: No Location found");
                // Only Error is set here; Started stays true, so a later 0 in the same proposal
                // can still set Completed.
                CurrentProposal.Error = true;
            }
        }

        /// <summary>
        /// Writes 1 to SERVICE_CONNECTED, and CheckServiceConnectedPing treats a later read of 2 as
        /// the add-on's answer. This does nothing before Connect, after Disconnect, or while the
        /// debug switch is off.
        /// </summary>
        private void PingServiceConnected()
        {
            if (!ShouldConnect || !DBG_SendServiceConnectionPing)
            {
                return;
            }
            HPGDataTXServiceConnected data = new()
            {
                serviceConnected = 1
            };
            SimConnect.SetDataOnSimObject(
                MSFSConnection.DEFINITIONS.HPG_TX_SERVICE_CONNECTED,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                data
            );
        }

        /// <summary>
        /// Writes only the first element to VAR_MISSION_NUMBER, and any further elements are
        /// dropped; an empty array throws IndexOutOfRangeException here.
        /// </summary>
        private void SendMissionType(double[] missionType)
        {
            if (!IsHPGConnected)
            {
                return;
            }
            HPGDataTXMissionNumber data = new()
            {
                missionNumber = missionType[0]
            };
            SimConnect.SetDataOnSimObject(
                MSFSConnection.DEFINITIONS.HPG_TX_MISSION_NUMBER,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                data
            );
        }

        /// <summary>
        /// Writes all three LVARs of the location definition in one call, and range goes into
        /// VAR_PROPOSED_RNG_M.
        /// </summary>
        private void SendMissionLocation(double lat, double lng, double range)
        {
            if (!IsHPGConnected)
            {
                return;
            }
            HPGDataTXMissionLocation data = new()
            {
                missionLat = lat,
                missionLng = lng,
                searchRadius = range
            };
            SimConnect.SetDataOnSimObject(
                MSFSConnection.DEFINITIONS.HPG_TX_MISSION_LOCATION,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                data
            );
        }

        /// <summary>
        /// The 1 written here is the pending value. CheckHPGProposalData waits for the add-on to
        /// replace it with 0 (found) or -1 (none).
        /// </summary>
        private void SendProposeCommand()
        {
            if (!IsHPGConnected)
            {
                return;
            }
            HPGDataTXProposeCommand data = new()
            {
                proposeCommand = 1
            };
            SimConnect.SetDataOnSimObject(
                MSFSConnection.DEFINITIONS.HPG_TX_PROPOSE_COMMAND,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                data
            );
        }

        /// <summary>
        /// Writes 1 to VAR_SEND_DISPATCH; no answer to this write is read anywhere in this class.
        /// </summary>
        private void SendDispatch()
        {
            if (!IsHPGConnected)
            {
                return;
            }
            HPGDataTXSendDispatch data = new()
            {
                sendDispatch = 1
            };
            SimConnect.SetDataOnSimObject(
                MSFSConnection.DEFINITIONS.HPG_TX_SEND_DISPATCH,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                data
            );
        }

        /// <summary>
        /// Builds a single read definition that covers every LVAR the client checks or dumps, so
        /// one request returns the whole state.
        /// </summary>
        private void RegisterSimConnectRX()
        {
            if (SimConnect == null)
            {
                return;
            }
            Log.Verbose("Registering HPG RX...");
            // SimConnect fills HPGDataRX in the order of these calls, one double per FLOAT64 entry
            // and 14 in all. Adding or reordering an LVAR here needs the same change in the
            // struct.
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:ACCIDENT LAT", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:ACCIDENT LON", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:DISPATCH_PHASE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:LOAD", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:RESCUED", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:SAVED", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:SERVICE_CONNECTED", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:SERVICE_MODE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:VAR_MISSION_NUMBER", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:VAR_PROPOSE_COMMAND", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:VAR_PROPOSED LAT", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:VAR_PROPOSED LON", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:VAR_PROPOSED_RNG_M", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_RX, "L:VAR_SEND_DISPATCH", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.RegisterDataDefineStruct<HPGDataRX>(MSFSConnection.DEFINITIONS.HPG_RX);
        }

        /// <summary>
        /// Each write gets its own definition, so SetDataOnSimObject touches only the LVARs listed
        /// for it. Several of these LVARs also appear in HPG_RX, which is how the client reads back
        /// values that both sides write.
        /// </summary>
        private void RegisterSimConnectTX()
        {
            if (SimConnect == null)
            {
                return;
            }
            Log.Verbose("Registering HPG TX...");
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_TX_SERVICE_CONNECTED, "L:SERVICE_CONNECTED", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.RegisterDataDefineStruct<HPGDataTXServiceConnected>(MSFSConnection.DEFINITIONS.HPG_TX_SERVICE_CONNECTED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_TX_MISSION_NUMBER, "L:VAR_MISSION_NUMBER", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.RegisterDataDefineStruct<HPGDataTXMissionNumber>(MSFSConnection.DEFINITIONS.HPG_TX_MISSION_NUMBER);
            // The order here (lat, lon, range) must match the fields of HPGDataTXMissionLocation.
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_TX_MISSION_LOCATION, "L:VAR_PROPOSED LAT", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_TX_MISSION_LOCATION, "L:VAR_PROPOSED LON", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_TX_MISSION_LOCATION, "L:VAR_PROPOSED_RNG_M", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.RegisterDataDefineStruct<HPGDataTXMissionLocation>(MSFSConnection.DEFINITIONS.HPG_TX_MISSION_LOCATION);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_TX_PROPOSE_COMMAND, "L:VAR_PROPOSE_COMMAND", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.RegisterDataDefineStruct<HPGDataTXProposeCommand>(MSFSConnection.DEFINITIONS.HPG_TX_PROPOSE_COMMAND);
            SimConnect.AddToDataDefinition(MSFSConnection.DEFINITIONS.HPG_TX_SEND_DISPATCH, "L:VAR_SEND_DISPATCH", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.RegisterDataDefineStruct<HPGDataTXSendDispatch>(MSFSConnection.DEFINITIONS.HPG_TX_SEND_DISPATCH);
        }

        /// <summary>
        /// Returns true when the request ID is the HPG one and the data was consumed, and false so
        /// the caller can route other requests elsewhere.
        /// </summary>
        internal bool ReceiveSimConnectData(uint dwRequestID, object data)
        {
            if (dwRequestID == (uint)MSFSConnection.DATA_REQUESTS.REQUEST_HPG_RX)
            {
                // The cast relies on HPG_RX having been registered with HPGDataRX in
                // RegisterSimConnectRX.
                LastReceivedData = (HPGDataRX)data;
                if (DBG_DumpReceivedData) DBG_DumpLastReceivedData();
                // The handshake runs before the proposal check, so IsHPGConnected already reflects
                // this update when the proposal logic runs.
                CheckServiceConnectedPing();
                CheckHPGProposalData();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles three cases of SERVICE_CONNECTED. A 1 is still the client's own ping, so the
        /// counter grows and no new ping is sent. A 2 is the answer, so the link is marked up and
        /// the counter reset. Any other value, such as 0 before the first exchange, falls through
        /// to a fresh ping.
        /// </summary>
        private void CheckServiceConnectedPing()
        {
            if (LastReceivedData.serviceConnected == 1)
            {
                ConnectionTimeout++;
                // Example: while connected, seven reads of 1 in a row push the counter from 1 to
                // 7, and 7 > 6 marks the link lost. The counter keeps rising after that, and only
                // a read of 2 restores the link.
                if (IsHPGConnected && ConnectionTimeout > ConnectionTimeoutLimit)
                {
                    IsHPGConnected = false;
                    Log.Warning("Connection to HPG timed out.");
                }
                return;
            }
            else if (LastReceivedData.serviceConnected == 2)
            {
                if (!IsHPGConnected)
                {
                    Log.Information("Connection to HPG established.");
                }
                // Setting the flag on every read of 2 is harmless; the log line fires only on the
                // change from disconnected to connected.
                IsHPGConnected = true;
                ConnectionTimeout = 0;
            }
            // Pinging after a 2 overwrites the answer with 1, so the add-on must keep answering to
            // keep the counter from reaching the limit.
            PingServiceConnected();
        }

        /// <summary>
        /// Console command. on and off set the static flag that ReceiveSimConnectData checks on
        /// every later update; once prints the current block and leaves the flag as it is.
        /// </summary>
        internal static void DBG_Dump_Received_Data(string name, bool help, string[] args)
        {
            void PrintUsage()
            {
                Console.WriteLine(@$"{name} <active>
- active: on|once|off | whether or not to print LVARs received from HPG-Mission");
            }

            // Any argument count other than one, or a word other than on, once or off, prints
            // usage and changes nothing.
            if (help || args.Length != 1 || !"on|once|off".Split('|').Contains(args[0]))
            {
                PrintUsage();
                return;
            }

            if (args[0] == "once")
            {
                if (DBG_Instance == null)
                {
                    DebugService.Write("HPG is not connected!");
                    return;
                }
                DBG_Instance.DBG_DumpLastReceivedData();
            }
            else
            {
                DBG_DumpReceivedData = args[0] == "on";
                DebugService.Write($"HPG Data Dump: {(DBG_DumpReceivedData ? "Active" : "Inactive")}");
            }
        }

        /// <summary>
        /// Prints whatever LastReceivedData holds, which is all zeros if no update has arrived yet.
        /// </summary>
        private void DBG_DumpLastReceivedData()
        {
            DebugService.Write(
                "-- Received HPG-Mission LVARs --\r\n" +
                $"ACCIDENT LAT: {LastReceivedData.accidentLat}, ACCIDENT LON: {LastReceivedData.accidentLng}\r\n" +
                $"LOAD: {LastReceivedData.load}, RESCUED: {LastReceivedData.rescued}, SAVED: {LastReceivedData.saved}\r\n" +
                $"SERVICE_CONNECTED: {LastReceivedData.serviceConnected}, SERVICE_MODE: {LastReceivedData.serviceMode}, DISPATCH_PHASE: {LastReceivedData.dispatchPhase}\r\n" +
                $"VAR_MISSION_NUMBER: {LastReceivedData.varMissionNumber}, VAR_PROPOSE_COMMAND: {LastReceivedData.varProposeCommand}, VAR_SEND_DISPATCH: {LastReceivedData.varSendDispatch}\r\n" +
                $"VAR_PROPOSED LAT: {LastReceivedData.varProposedLat}, VAR_PROPOSED LON: {LastReceivedData.varProposedLng}, VAR_PROPOSED_RNG: {LastReceivedData.varProposedRange}\r\n" +
                "--------------------------------"
            );
        }

        /// <summary>
        /// Sets the static switch that PingServiceConnected checks. It affects every instance and
        /// takes effect on the next data update that reaches the ping.
        /// </summary>
        internal static void DBG_Ping_Service_Connection(string name, bool help, string[] args)
        {
            void PrintUsage()
            {
                Console.WriteLine(@$"{name} <active>
- active: on|off | whether or not to regularly ping for connection");
            }

            if (help || args.Length != 1 || !"on|off".Split('|').Contains(args[0]))
            {
                PrintUsage();
                return;
            }

            DBG_SendServiceConnectionPing = args[0] == "on";
            DebugService.Write($"SERVICE_CONNECTED Ping: {(DBG_SendServiceConnectionPing ? "Active" : "Inactive")}");
        }

        /// <summary>
        /// Parses with the invariant culture, so a decimal point is expected. The number is wrapped
        /// in a one-element array because SendMissionType reads element 0, and that write is
        /// dropped when IsHPGConnected is false.
        /// </summary>
        internal static void DBG_Mission_Scenario_Number(string name, bool help, string[] args)
        {
            void PrintUsage()
            {
                DebugService.Write(@$"{name} <missionId>
- missionId: number | mission ID to be spawned by HPG-Mission");
            }

            if (help || args.Length != 1 || !double.TryParse(args[0], CultureInfo.InvariantCulture, out var missionId))
            {
                PrintUsage();
                return;
            }

            if (DBG_Instance == null)
            {
                DebugService.Write("HPG is not connected!");
                return;
            }

            DBG_Instance.SendMissionType(new[] { missionId });
            DebugService.Write($"VAR_MISSION_NUMBER: {missionId}");
        }

        internal static void DBG_Mission_Propose_Location(string name, bool help, string[] args)
        {
            void PrintUsage()
            {
                DebugService.Write(@$"{name} <latitude> <longitude> [range]
- latitude:  degrees | latitude of proposed accident location
- longitude: degrees | longitude of proposed accident location
- range:     meters  | range around proposed location to search for suitable accident location
                     | default: 200 m");
            }

            // range keeps 200 unless a third argument exists, because the || chain stops before
            // the last TryParse otherwise. For example, args 47.1 11.2 send 200, and args 47.1
            // 11.2 500 send 500.
            var range = 200d;
            if (help || args.Length < 2 || args.Length > 3 || !double.TryParse(args[0], CultureInfo.InvariantCulture, out var latitude) || !double.TryParse(args[1], CultureInfo.InvariantCulture, out var longitude)
                || (args.Length == 3 && !double.TryParse(args[2], CultureInfo.InvariantCulture, out range)))
            {
                PrintUsage();
                return;
            }

            if (DBG_Instance == null)
            {
                DebugService.Write("HPG is not connected!");
                return;
            }

            // Requires VAR_PROPOSE_COMMAND to read 0, the value CheckHPGProposalData treats as a
            // found location, so a pending 1 or a failed -1 blocks the write.
            if (DBG_Instance.LastReceivedData.varProposeCommand != 0)
            {
                DebugService.Write("HPG not ready for proposal (VAR_PROPOSE_COMMAND != 0)");
                return;
            }

            DBG_Instance.SendMissionLocation(latitude, longitude, range);
            DebugService.Write($"VAR_PROPOSED LAT/LON/RNG: {latitude} / {longitude} / {range}");
        }

        /// <summary>
        /// Manual form of the command step of HandleMissionProposal, with the same readiness check
        /// as the location command. The answer shows in LastReceivedData, but no proposal is
        /// updated unless one was started.
        /// </summary>
        internal static void DBG_Mission_Send_Propose_Command(string name, bool help, string[] args)
        {
            void PrintUsage()
            {
                DebugService.Write(@$"{name}");
            }

            if (help || args.Length != 0)
            {
                PrintUsage();
                return;
            }

            if (DBG_Instance == null)
            {
                DebugService.Write("HPG is not connected!");
                return;
            }

            if (DBG_Instance.LastReceivedData.varProposeCommand != 0)
            {
                DebugService.Write("HPG not ready for proposal (VAR_PROPOSE_COMMAND != 0)");
                return;
            }

            DBG_Instance.SendProposeCommand();
            DebugService.Write("VAR_PROPOSE_COMMAND: 1");
        }

        /// <summary>
        /// Shows the same accident fields that CheckHPGProposalData copies into a completed
        /// proposal, as of the last update.
        /// </summary>
        internal static void DBG_Mission_Get_Accident_Location(string name, bool help, string[] args)
        {
            void PrintUsage()
            {
                DebugService.Write(@$"{name}");
            }

            if (help || args.Length != 0)
            {
                PrintUsage();
                return;
            }

            if (DBG_Instance == null)
            {
                DebugService.Write("HPG is not connected!");
                return;
            }

            DebugService.Write($"ACCIDENT LAT/LON: {DBG_Instance.LastReceivedData.accidentLat} / {DBG_Instance.LastReceivedData.accidentLng}");
        }

        /// <summary>
        /// Writes the dispatch flag without checking for a completed proposal. SendDispatch still
        /// skips the write when IsHPGConnected is false.
        /// </summary>
        internal static void DBG_Mission_Send_Dispatch(string name, bool help, string[] args)
        {
            void PrintUsage()
            {
                DebugService.Write(@$"{name}");
            }

            if (help || args.Length != 0)
            {
                PrintUsage();
                return;
            }

            if (DBG_Instance == null)
            {
                DebugService.Write("HPG is not connected!");
                return;
            }

            DBG_Instance.SendDispatch();
            DebugService.Write("VAR_SEND_DISPATCH: 1");
        }

        /// <summary>
        /// Receives the HPG_RX definition. Field order mirrors the calls in RegisterSimConnectRX,
        /// and every value, including flags and result codes, arrives as a double.
        /// </summary>
        public struct HPGDataRX
        {
            public double accidentLat;
            public double accidentLng;
            public double dispatchPhase;
            public double load;
            public double rescued;
            public double saved;
            public double serviceConnected;
            public double serviceMode;
            public double varMissionNumber;
            public double varProposeCommand;
            public double varProposedLat;
            public double varProposedLng;
            public double varProposedRange;
            public double varSendDispatch;
        }

        /// <summary>
        /// Each write struct holds exactly the fields of its definition in RegisterSimConnectTX.
        /// The single-field ones carry the 1 written for pings, proposals and dispatches.
        /// </summary>
        public struct HPGDataTXServiceConnected
        {
            public double serviceConnected;
        }

        public struct HPGDataTXMissionNumber
        {
            public double missionNumber;
        }

        /// <summary>
        /// searchRadius is written to VAR_PROPOSED_RNG_M. Callers pass meters: 200 by default in
        /// the debug command and 10 in HandleMissionDispatch.
        /// </summary>
        public struct HPGDataTXMissionLocation
        {
            public double missionLat;
            public double missionLng;
            public double searchRadius;
        }

        public struct HPGDataTXProposeCommand
        {
            public double proposeCommand;
        }

        public struct HPGDataTXSendDispatch
        {
            public double sendDispatch;
        }
    }
}
