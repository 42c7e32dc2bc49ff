/*
 * Speaks a line-based text control protocol to a DME device: every command goes out through OnTx
 * with a trailing newline, and each received line must be handed to parseData. The transport
 * itself lives outside this class. doConnect starts a handshake chain: a runmode query, which the
 * connect timer repeats every 15 s; a "normal" reply leads to normalized value type, then
 * resolution 65535, then the keepalive setting. The acknowledgement of that last step marks the
 * link connected and requests device info. From then on the keepalive timer probes every 8 s and
 * arms a 2 s no-answer timer; if no line arrives in time, the link drops and, while the connecting
 * flag is set, the handshake starts again.
 */
using System;
using System.Linq;

using Crestron.SimplSharp;
using System.Text.RegularExpressions;

namespace Yamaha_Dme7_V._1._0._0
{
    public class Dme7Client
    {
        /// <summary>
        /// These delegates are invoked with no null check, so each one must be assigned before any
        /// code path that raises it runs, or a NullReferenceException follows.
        /// </summary>
        public delegate void ErrorHandler(SimplSharpString errMsg);
        public ErrorHandler OnError { get; set; }

        public delegate void MsgHandler(SimplSharpString statusMsg);
        public MsgHandler OnMessage { get; set; }

        public delegate void connectHandler();
        public connectHandler OnConnect { get; set; }

        public delegate void disconnectHandler();
        public disconnectHandler OnDisconnect { get; set; }

        /// <summary>
        /// index is the number after "PROC:Remote/" in a reply, and value is on the normalized
        /// 0–65535 scale set during the handshake.
        /// </summary>
        public delegate void valueHandler(ushort index, ushort value);
        public valueHandler OnValueChange { get; set; }

        /// <summary>
        /// Receives each outgoing command, already newline-terminated; the owner must write it to
        /// the connection.
        /// </summary>
        public delegate void txHandler(SimplSharpString sendString);
        public txHandler OnTx { get; set; }

        public delegate void busyHandler();
        public busyHandler OnBusy { get; set; }

        public delegate void idleHandler();
        public idleHandler OnIdle { get; set; }

        /// <summary>
        /// Receives the preset number parsed from an sscurrent reply, and 0 when the link drops.
        /// </summary>
        public delegate void presetHandler(ushort preset);
        public presetHandler OnPreset { get; set; }

        public delegate void infoHandlerProtocolVersion(SimplSharpString sendString);
        public infoHandlerProtocolVersion OnProtVersion { get; set; }

        public delegate void infoHandlerParamSetVersion(SimplSharpString sendString);
        public infoHandlerParamSetVersion OnParamVersion { get; set; }

        public delegate void infoHandlerSerialNumber(SimplSharpString sendString);
        public infoHandlerSerialNumber OnSerialNmbr { get; set; }

        public delegate void infoHandlerDeviceId(SimplSharpString sendString);
        public infoHandlerDeviceId OnDeviceId { get; set; }

        /// <summary>
        /// Times in milliseconds. KEEPALIVE_TIMER (8 s) is shorter than the 10000 passed in
        /// dmeSetKeepAlive.
        /// </summary>
        const int CONNECT_TIMER = 15000;
        const int KEEPALIVE_TIMER = 8000;
        const int NO_ANSWER_TIMER = 2000;
        const int BUSY_TIMER = 500;

        /// <summary>
        /// Each timer is created on its first start and reused through Reset after that.
        /// </summary>
        CTimer connectTimer;
        CTimer keepaliveTimer;
        CTimer noAnswerTimer;
        CTimer busyTimer;

        /// <summary>
        /// Stored by setNewPreset and sent only by recallPreset; it is 0 if never set.
        /// </summary>
        ushort newPreset;
        /// <summary>
        /// Indexed by remote parameter number, with element 0 never read; an element of 1 enables
        /// polling that index. dmePollChannels reads Length, so setPollArray must run before any
        /// poll.
        /// </summary>
        ushort[] channelPollEnable;

        /// <summary>
        /// Sent with ssrecall_ex and sscurrent_ex, and stripped from sscurrent replies before the
        /// preset digits are extracted, so set it before connecting.
        /// </summary>
        ushort parameterSetId;

        /// <summary>
        /// connecting records the caller's wish to stay connected (doConnect to doDisconnect) and
        /// decides whether a no-answer timeout restarts the handshake; isConnected is true only
        /// from the keepalive acknowledgement until a disconnect, and gates parameter set, get and
        /// parse.
        /// </summary>
        bool connecting;
        bool isConnected;
        bool autoPoll;

        //----------------------------------------------------------------
        // Methoden zum Senden von Commands
        //----------------------------------------------------------------
        void DmeSend(string msg)
        {
          // Appending the terminator here gives every command, including the empty keepalive, its
          // own line.
          msg = msg + "\n";
          OnTx(msg);
        }

        void dmeSendKeepAlive()
        {
          // Sends a bare newline as a probe; any reply line stops the no-answer timer in
          // dmeParseData.
          DmeSend("");
        }

        void dmeSendRunMode()
        {
            // First handshake step. It is not gated by isConnected because its reply is what leads
            // to the connection.
            DmeSend("devstatus runmode");
        }

        void dmeSetNormalizedMode()
        {
            DmeSend("scpmode valuetype normalized");
        }

        void dmeSetResolution()
        {
            // A resolution of 65535 makes parameter values span the ushort range, which matches
            // the clamp to 65535 in dmeParseParameter.
            DmeSend("scpmode resolution 65535");
        }

        void dmeSetKeepAlive()
        {
            // The acknowledgement of this command completes the handshake in dmeParseData.
            DmeSend("scpmode keepalive 10000");
        }

        void dmeSetParameter(ushort index, ushort value)
        {
            if (isConnected)
            {
              // Example: index 5, value 32768 sends "setn PROC:Remote/5 0 0 32768\n".
              DmeSend("setn PROC:Remote/" + index + " 0 0 " + value);
            }
        }

        void dmeGetParameter(ushort index)
        {
            if (isConnected)
            { 
                DmeSend("getn PROC:Remote/" + index + " 0 0");
            }
        }

        void dmeSetPreset()
        {
            if (isConnected)
            {
                // Example: set id 1, preset 3 sends "ssrecall_ex 1 3". The follow-up query makes
                // OnPreset report the preset the device answers with.
                DmeSend("ssrecall_ex " + parameterSetId + " " + newPreset);
                dmeGetPreset();
            }
        }

        void dmeGetPreset()
        {
            DmeSend("sscurrent_ex " + parameterSetId);
        }

        void dmeGetInfo()
        {
            // Each reply is routed to its own parser. The final sscurrent_ex reply raises OnPreset
            // and, with autoPoll, starts the first channel poll.
            DmeSend("devinfo protocolver");
            DmeSend("devinfo paramsetver");
            DmeSend("devinfo serialno");
            DmeSend("devinfo deviceid");
            DmeSend("sscurrent_ex " + parameterSetId);
        }

        void dmeClearInfo()
        {
            // Empty strings and preset 0 blank the info outputs after a disconnect.
            OnProtVersion("");
            OnParamVersion("");
            OnSerialNmbr("");
            OnDeviceId("");
            OnPreset(0);
        }

        void dmePollChannels()
        {
            // Busy is raised even when nothing is connected; only the 500 ms busy timer or an
            // inactive sync notification clears it.
            startBusyTimer();
            // Loops from 1 to Length-1 inclusive, so element 0 is skipped. A 9-element array polls
            // indexes 1–8 wherever the element is 1.
            int channelArraySize = channelPollEnable.Length-1;
            for (ushort i = 1; i <= channelArraySize; i++)
            {
                if (channelPollEnable[i] == 1)
                {
                    dmeGetParameter(i);
                }
            }
        }

        //----------------------------------------------------------------
        // Methoden zur Verarbeitung von Events
        //----------------------------------------------------------------
        void dmeSetConnected()
        {
          // The flag is set before OnConnect, so a handler that calls setValue already gets its
          // command sent.
          isConnected = true;
          OnConnect();
          startKeepaliveTimer();
        }

        void dmeSetDisconnected()
        {
          // The flag is cleared before the callbacks, so setValue calls made from them are
          // ignored.
          isConnected = false;
          OnDisconnect();
          dmeClearInfo();
          stopKeepaliveTimer();
        }

        void dmeDoDisconnect()
        {
            // Stops the three link timers but leaves the busy timer running until it expires.
            OnMessage("Stop Connection...");
            stopConnectTimer();
            stopKeepaliveTimer();
            stopNoAnswerTimer();
            dmeSetDisconnected();
        }

        void dmeDoConnect()
        {
            OnMessage("Starting Connection...");
            // The query goes out at once, and the connect timer repeats it until a "normal"
            // runmode reply stops it.
            dmeSendRunMode();
            startConnectTimer();
        }

        //----------------------------------------------------------------
        // Startet, verändert und stoppt Timer
        //----------------------------------------------------------------

        // Connect Timer
        void startConnectTimer()
        {
            // Reset with a due time and a period turns the timer into a repeating 15 s timer.
            if(connectTimer != null)
                connectTimer.Reset(CONNECT_TIMER, CONNECT_TIMER);
            else
            {
                connectTimer = new CTimer(connectTimerEvent, CONNECT_TIMER);
                connectTimer.Reset(CONNECT_TIMER, CONNECT_TIMER);
            }
        }

        void stopConnectTimer()
        {
            if(connectTimer != null)
                connectTimer.Stop();
        }

        void connectTimerEvent(object o)
        {
            // Nothing counts these retries; they go on until stopConnectTimer or doDisconnect.
            dmeSendRunMode();
          
        }

        // Keepalive Timer
        void startKeepaliveTimer()
        {
            if(keepaliveTimer != null)
                keepaliveTimer.Reset(KEEPALIVE_TIMER, KEEPALIVE_TIMER);
            else
            {
                keepaliveTimer = new CTimer(keepaliveTimerEvent, KEEPALIVE_TIMER);
                keepaliveTimer.Reset(KEEPALIVE_TIMER, KEEPALIVE_TIMER);
            }
        }

        void stopKeepaliveTimer()
        {
            if(keepaliveTimer != null)
                keepaliveTimer.Stop();
        }

        void keepaliveTimerEvent(object o)
        {
            // The no-answer timer is armed before the probe, so even an immediate reply finds it
            // running and stops it.
            startNoAnswerTimer();
            dmeSendKeepAlive();
        }

        // NoAnswerTimer
        void startNoAnswerTimer()
        {
            // Reset with a due time only keeps this a one-shot 2 s timer.
            if(noAnswerTimer != null)
                noAnswerTimer.Reset(NO_ANSWER_TIMER);
            else
            {
                noAnswerTimer = new CTimer(noAnswerTimerEvent, NO_ANSWER_TIMER);
            }
        }

        void stopNoAnswerTimer()
        {
            if(noAnswerTimer != null)
                noAnswerTimer.Stop();
        }

        void noAnswerTimerEvent(object o)
        {
            // No line arrived within 2 s of a probe: the connection state and info are cleared and
            // the keepalive timer stops.
            dmeSetDisconnected();
            stopNoAnswerTimer();

            // The handshake restarts only while the caller still wants a connection, using the
            // connect timer that dmeParseRunMode stopped earlier.
            if (connecting)
            {
                dmeSendRunMode();
                startConnectTimer();
            }
            
        }

        // Busy Timer
        void startBusyTimer()
        {
            // OnBusy fires on every start, even when busy is already signalled, and each start
            // pushes the 500 ms expiry back.
            OnBusy();

            if(busyTimer != null)
                busyTimer.Reset(BUSY_TIMER);
            else
            {
                busyTimer = new CTimer(busyTimerEvent, BUSY_TIMER);
            }
        }

        void stopBusyTimer()
        {
            // OnIdle fires on each stop, whether from timer expiry or an inactive sync
            // notification.
            OnIdle();
            if(busyTimer != null)
                busyTimer.Stop();
        }

        void busyTimerEvent(object o)
        {
            stopBusyTimer();
        }

        //----------------------------------------------------------------
        // Werte aus returnString parsen
        //----------------------------------------------------------------
        void dmeParseProtocolVersion(string data)
        {
            // Removes the reply prefix, every double quote and the surrounding whitespace, so only
            // the reported value text reaches the callback.
            data = data.Replace("OK devinfo protocolver", "");
            data = data.Replace("\"", "");
            data = data.Trim();
            OnProtVersion(data);
        }

        void dmeParseParamsetVersion(string data)
        {
            // The removed prefix includes the opening quote and "PROC:", and the closing quote is
            // removed next.
            data = data.Replace("OK devinfo paramsetver \"PROC:", "");
            data = data.Replace("\"", "");
            data = data.Trim();
            OnParamVersion(data);
        }

        void dmeParseSerialNo(string data)
        {
            data = data.Replace("OK devinfo serialno", "");
            data = data.Replace("\"", "");
            data = data.Trim();
            OnSerialNmbr(data);
        }

        void dmeParseDeviceID(string data)
        {
            data = data.Replace("OK devinfo deviceid", "");
            data = data.Replace("\"", "");
            data = data.Trim();
            OnDeviceId(data);
        }

        void dmeParseCurrentPreset(string data)
        {
            // Example with set id 1: "OK sscurrent_ex 1 3" becomes "OK  3" and then "3". If no
            // digits remain, or they exceed 65535, ushort.Parse throws and the exception reaches
            // parseData's caller.
            data = data.Replace("sscurrent_ex " + parameterSetId, "");
            data = Regex.Replace(data, "[^0-9]", "");

            ushort preset = ushort.Parse(data);

            OnPreset(preset);
            // With autoPoll on, every preset report, whether from a recall, the info request or a
            // device notification, refreshes the enabled channels.
            if (autoPoll)
            {
                dmePollChannels();
            }
        }

        //----------------------------------------------------------------
        // Runmode auswerten
        //----------------------------------------------------------------

        void dmeParseRunMode(string data)
        {
            // The three checks are independent. Only "normal" moves the handshake forward; the
            // update and emergency cases just report an error while the connect timer keeps
            // retrying.
            if (data.Contains("normal"))
            {
                OnMessage("DME is in Normal Mode !!!");
                startBusyTimer();
                stopConnectTimer();
                dmeSetNormalizedMode();
                
            }

            if (data.Contains("update"))
            {
                OnError("DME is in Update Mode !!!");
            }

            if (data.Contains("emergency"))
            {
                OnError("DME is in Emergency Mode !!!");
            }
        }
        //----------------------------------------------------------------
        // Parameter empfangen
        //----------------------------------------------------------------
        void dmeParseParameter(string data)
        {
            if (isConnected)
            {
                // Example: "OK getn PROC:Remote/5 0 0 32768" becomes "5 0 0 32768", which splits
                // into index 5 and value 32768 in field 3.
                data = data.Substring(data.IndexOf('/') + 1);
                string answer = data.Trim();
                string[] parameters = answer.Split(' ');

                ushort index = 0;
                ushort value = 0;

                try
                {
                    // If the index does not parse, it stays 0.
                    index = ushort.Parse(parameters[0]);
                }
                catch { }

                try
                {
                    // Text containing "-" means below range and gives 0; any other failure, such
                    // as a number above 65535, gives 65535. A reply with fewer than four fields
                    // throws from inside the catch.
                    value = ushort.Parse(parameters[3]);
                }
                catch
                {
                    if (parameters[3].Contains("-"))
                    {
                        value = 0;
                    }
                    else
                    {
                        value = 65535;
                    }
                }

                OnValueChange(index, value);
            }
        }

        //----------------------------------------------------------------
        // Empfangene Daten verarbeiten
        //----------------------------------------------------------------
        void dmeParseData(string data)
        {
            // Any received line, whatever it contains, counts as the answer to a pending keepalive
            // probe.
            stopNoAnswerTimer();

            //----------------------------------------------------------------
            // Reply und Notify parsen
            //----------------------------------------------------------------
            if (data.Contains("OK setn PROC:Remote") |
                data.Contains("OKm setn PROC:Remote") |
                data.Contains("OK getn PROC:Remote") |
                data.Contains("NOTIFY setn PROC:Remote"))
            {
                // The "setn" patterns are checked first, so normalized replies go to the parameter
                // parser and never reach the "set" branch.
                dmeParseParameter(data);
                return;
            }

            if (data.Contains("OK set PROC:Remote") |
                data.Contains("OKm set PROC:Remote") |
                data.Contains("OK get PROC:Remote") |
                data.Contains("NOTIFY set PROC:Remote"))
            {
                // A non-normalized set or get reply requests normalized mode again, and that
                // acknowledgement reruns the resolution and keepalive steps, ending in
                // dmeSetConnected and dmeGetInfo once more.
                dmeSetNormalizedMode();
                return;
            }

            //----------------------------------------------------------------
            // Current PresetID abfragen
            //----------------------------------------------------------------
            if (data.Contains("OK sscurrent") | data.Contains("NOTIFY sscurrent"))
            {
                // Catches both the reply to sscurrent_ex and the device's notification of a preset
                // change.
                dmeParseCurrentPreset(data);
                return;
            }

            //----------------------------------------------------------------
            // Runmode
            //----------------------------------------------------------------
            if (data.Contains("OK devstatus runmode"))
            {
                dmeParseRunMode(data);
                return;
            }
            
            //----------------------------------------------------------------
            // Normalized-Modus auf DME aktivieren
            //----------------------------------------------------------------
            if (data.Contains("OK scpmode valuetype normalized"))
            {
                // Handshake step two acknowledged; the resolution step comes next.
                dmeSetResolution();
                return;
            }

            //----------------------------------------------------------------
            // Resolution auf DME aktivieren
            //----------------------------------------------------------------
            if (data.Contains("OK scpmode resolution 65535"))
            {
                dmeSetKeepAlive();
                return;
            }

            //----------------------------------------------------------------
            // Keepalive auf DME aktivieren
            //----------------------------------------------------------------
            if (data.Contains("OK scpmode keepalive"))
            {
                // Handshake complete: the link is marked connected, keepalive probing begins and
                // the info queries follow.
                dmeSetConnected();
                dmeGetInfo();
                return;
            }

            //----------------------------------------------------------------
            // Return-Strings für Versions- und Device-Info verarbeiten
            //----------------------------------------------------------------
            if (data.Contains("OK devinfo protocolver"))
            {
                dmeParseProtocolVersion(data);
                return;
            }

            if (data.Contains("OK devinfo paramsetver"))
            {
                dmeParseParamsetVersion(data);
                return;
            }

            if (data.Contains("OK devinfo serialno"))
            {
                dmeParseSerialNo(data);
                return;
            }

            if (data.Contains("OK devinfo deviceid"))
            {
                dmeParseDeviceID(data);
                return;
            }

            //----------------------------------------------------------------
            // Busy detection
            //----------------------------------------------------------------

            if (data.Contains("NOTIFY event MTX:SynchronizationSetStatus \"active\""))
            {
              // An active sync event only restarts the 500 ms busy timer, so OnIdle still fires
              // when it expires unless another start resets it.
              startBusyTimer();
              return;
            }

            if (data.Contains("NOTIFY event MTX:SynchronizationSetStatus \"inactive\""))
            {
              stopBusyTimer();
            }


        }

        //----------------------------------------------------------------
        // Methoden die von außen aufrufbar sind
        //----------------------------------------------------------------
        public void initialize()
        {
            
        }

        public void setPollArray(ushort[] channelPollEnable)
        {
            // The array is kept by reference, so later changes the caller makes to it affect the
            // next poll.
            this.channelPollEnable = channelPollEnable;
        }

        public void setParameterSet(ushort parameterSetId)
        {
            this.parameterSetId = parameterSetId;
        }

        public void doConnect()
        {
            // Set before connecting, so a no-answer timeout during or after the handshake restarts
            // it.
            connecting = true;
            dmeDoConnect();
        }

        public void doDisconnect()
        {             
            // Cleared first, so a no-answer timeout that is already pending does not start the
            // handshake again.
            connecting = false;
            dmeDoDisconnect();
        }

        public void doPoll()
        {
            // Signals busy even while disconnected, although dmeGetParameter then sends nothing.
            dmePollChannels();
        }

        public void setValue(ushort index, ushort value)
        {
            // Ignored while not connected; the device's reply later arrives through parseData as a
            // value change.
            dmeSetParameter(index, value);
        }

        public void setAutoPoll(ushort state)
        {
            // Only the value 1 enables auto polling; any other value disables it.
            if (state == 1)
            {
                autoPoll = true;
            }
            else
            {
                autoPoll = false;
            }
        }

        public void parseData(string data)
        {
            // Expects one reply line per call. The checks use Contains and the first match
            // returns, so several lines joined together would have only the first matching
            // category handled.
            dmeParseData(data);
        }

        public void setNewPreset(ushort preset)
        {
            newPreset = preset;
        }

        public void recallPreset()
        {
            // Uses whatever setNewPreset stored last, and sends nothing while not connected.
            dmeSetPreset();
        }
    }
}
