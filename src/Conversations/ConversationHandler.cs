/*
 * Enforces SECS conversation rules on the equipment side of a port by checking incoming messages
 * and tracking multi-message exchanges until they finish or time out. HandleEvent runs on each
 * port event. It first fills in a default reply. Then, when the port is not the host and S9Fx
 * checking is on, it rejects messages with a wrong device ID or an unknown format by sending an S9
 * message, registers a pending conversation after certain successful replies, and closes one when
 * a matching follow-up primary arrives. The worker thread in DoWork expires pending conversations
 * after 45 seconds and reports each one with S9F9. _pending is shared between the event path and
 * the worker thread, and is touched only under _syncRoot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Workers;

namespace Conversations
{
    /// <summary>
    /// The license check runs in the static constructor. If LicenseManager.Validate throws, type
    /// initialization fails and no instance can be created.
    /// </summary>
    [LicenseProvider(typeof(LicenseSupport.LicenseKeyProvider))]
    class ConversationHandler : ThreadedWorker
    {
        /// <summary>
        /// Keyed by the SxFy of a reply this side sends. Each template holds its key, the follow-up
        /// message keys and an owner string, and RegisterConversation copies them into live
        /// entries.
        /// </summary>
        private readonly Dictionary<string, PendingConversation> _expectations;//Use to declare the Set expectation message
        /// <summary>
        /// Maps a follow-up primary's SxFy to the _expectations key whose pending conversation it
        /// closes. For example, "S6F11" maps to "S2F42".
        /// </summary>
        private readonly Dictionary<string, string> _replyLookup;//still store the Set log by MID, in case need remove in the future
        /// <summary>
        /// Port used for sending S9 messages, raising status events, reading the message library
        /// and reading the device ID and role.
        /// </summary>
        private readonly Ralvelix.RenraTec.SECSPort _port;
        /// <summary>
        /// Live conversations waiting for a follow-up primary, in registration order. Both event
        /// handling and the worker thread change this list, so each access goes through _syncRoot.
        /// </summary>
        private readonly List<PendingConversation> _pending;
        private readonly object _syncRoot;

        #region Constructor
        static ConversationHandler()
        {
            LicenseManager.Validate(typeof(ConversationHandler));
        }

        /// <summary>
        /// Builds the lookup tables before returning, so every event handled afterward sees the
        /// full conversation map. A null port throws ArgumentNullException.
        /// </summary>
        public ConversationHandler(Ralvelix.RenraTec.SECSPort port)
        {
            _expectations = new Dictionary<string, PendingConversation>();
            _replyLookup = new Dictionary<string, string>();
            _pending = new List<PendingConversation>();
            _syncRoot = new object();
            if (port == null) throw new ArgumentNullException("SECSPort", "Invalid secs port instance!");
            _port = port;
            InitializeConversations();
        }
        #endregion Constructor

        #region Main Features
        /// <summary>
        /// Returns false only when a device-ID or format check rejects the message. A T3 timeout
        /// and all other paths return true. On a host port only the default reply is prepared.
        /// </summary>
        public bool HandleEvent(Ralvelix.RenraTec.SECSEventType eventType, Ralvelix.RenraTec.SECSTransaction transaction, Ralvelix.RenraTec.SECSErrors error)
        {
            //Prepare the default reply message
            PrepareDefaultReply(eventType, transaction);
            // The S9Fx checks and conversation tracking apply only when this port is not the host.
            if (!IsHost())
            {
                // The device ID is checked before the format, so a message failing both gets only
                // the device-ID S9 response.
                if (_port.IsS9FxCheck && CheckDeviceId(eventType, transaction) == false) return false;
                if (_port.IsS9FxCheck && CheckMessageFormat(eventType, transaction) == false) return false;
                // A T3 timeout is answered with S9F9 carrying the primary's system bytes. It skips
                // conversation tracking for this event.
                if (_port.IsS9FxCheck && eventType == Ralvelix.RenraTec.SECSEventType.Error &&
                    error == Ralvelix.RenraTec.SECSErrors.T3TimeOut)
                {
                    SendS9Message(9, transaction.Primary.GetRawSystemBytes());
                    return true;
                }

                // Registration runs before completion, but each one acts on a different event type
                // (SecondarySent versus PrimaryRcvd), so one event triggers at most one of them.
                if (_port.IsS9FxCheck) RegisterConversation(eventType, transaction, error);
                if (_port.IsS9FxCheck) CompleteConversation(eventType, transaction, error);
            }


            return true;
        }

        //Begin CheckS9Fx
        private bool CheckDeviceId(Ralvelix.RenraTec.SECSEventType eventType, Ralvelix.RenraTec.SECSTransaction transaction)
        {
            // A received primary is compared by its Primary message and a received secondary by
            // its Secondary message. Other event types always pass.
            if (eventType == Ralvelix.RenraTec.SECSEventType.PrimaryRcvd)
            {
                if (transaction != null && transaction.Primary != null && transaction.Primary.GetDeviceId() != _port.DeviceID)
                {
                    // Sends S9F1 echoing the offending message's system bytes, then raises an
                    // UnrecognizedDeviceID error status for the transaction.
                    SendS9Message(1, transaction.Primary.GetRawSystemBytes());
                    _port.RaiseStatusChanged(Ralvelix.RenraTec.SECSEventType.Error, transaction, Ralvelix.RenraTec.SECSErrors.UnrecognizedDeviceID,
                        App.ErrorMessages.SecsErrorMessages.GetErrorMessage(Ralvelix.RenraTec.SECSErrors.UnrecognizedDeviceID));
                    return false;
                }
            }
            else if (eventType == Ralvelix.RenraTec.SECSEventType.SecondaryRcvd)
            {
                if (transaction != null && transaction.Secondary != null && transaction.Secondary.GetDeviceId() != _port.DeviceID)
                {
                    SendS9Message(1, transaction.Secondary.GetRawSystemBytes());
                    _port.RaiseStatusChanged(Ralvelix.RenraTec.SECSEventType.Error, transaction, Ralvelix.RenraTec.SECSErrors.UnrecognizedDeviceID,
                        App.ErrorMessages.SecsErrorMessages.GetErrorMessage(Ralvelix.RenraTec.SECSErrors.UnrecognizedDeviceID));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks the stream, then the stream and function pair, then the body against the library
        /// definitions. Each failure sends its own S9 function (3, 5 or 7) and raises the matching
        /// error. If there is no library or no message, the check passes.
        /// </summary>
        private bool CheckMessageFormat(Ralvelix.RenraTec.SECSEventType eventType, Ralvelix.RenraTec.SECSTransaction transaction)
        {
            Ralvelix.RenraTec.SECSMessage msg = null;
            if (eventType == Ralvelix.RenraTec.SECSEventType.PrimaryRcvd)
                msg = transaction.Primary;
            else if (eventType == Ralvelix.RenraTec.SECSEventType.SecondaryRcvd)
                msg = transaction.Secondary;
            if (_port.Library != null && msg != null)
            {
                if (_port.Library.HasStream(msg.Stream) == false)
                {
                    SendS9Message(3, msg.GetRawSystemBytes());
                    _port.RaiseStatusChanged(Ralvelix.RenraTec.SECSEventType.Error, transaction, Ralvelix.RenraTec.SECSErrors.UnrecognizedStreamType,
                        App.ErrorMessages.SecsErrorMessages.GetErrorMessage(Ralvelix.RenraTec.SECSErrors.UnrecognizedStreamType));
                    return false;
                }

                if (_port.Library.HasStreamFunction(msg.Stream, msg.Function) == false)
                {
                    SendS9Message(5, msg.GetRawSystemBytes());
                    _port.RaiseStatusChanged(Ralvelix.RenraTec.SECSEventType.Error, transaction, Ralvelix.RenraTec.SECSErrors.UnrecognizedFunctionType,
                        App.ErrorMessages.SecsErrorMessages.GetErrorMessage(Ralvelix.RenraTec.SECSErrors.UnrecognizedFunctionType));
                    return false;
                }

                // A stream and function pair can have several definitions, and the message is
                // accepted if it matches any one of them.
                List<Ralvelix.RenraTec.SECSMessage> list = _port.Library.ReadMessagesByStreamFunction(msg.Stream, msg.Function);
                if (MatchMessage(msg, list) == false)
                {
                    SendS9Message(7, msg.GetRawSystemBytes());
                    _port.RaiseStatusChanged(Ralvelix.RenraTec.SECSEventType.Error, transaction, Ralvelix.RenraTec.SECSErrors.IllegalData,
                        App.ErrorMessages.SecsErrorMessages.GetErrorMessage(Ralvelix.RenraTec.SECSErrors.IllegalData));
                    return false;
                }
            }

            return true;
        }
        //End CheckS9Fx


        //Begin Check Set
        private void RegisterConversation(Ralvelix.RenraTec.SECSEventType eventType, Ralvelix.RenraTec.SECSTransaction transaction, Ralvelix.RenraTec.SECSErrors error)
        {
            // Only replies sent without error start a conversation, and only when their SxFy has a
            // template in _expectations.
            if (eventType == Ralvelix.RenraTec.SECSEventType.SecondarySent && error == Ralvelix.RenraTec.SECSErrors.None && transaction != null && transaction.Secondary != null)
            {
                string key = string.Format("S{0}F{1}", transaction.Secondary.Stream, transaction.Secondary.Function);
                if (_expectations.ContainsKey(key))
                {
                    #region See if Set succeed
                    if (key == "S2F42")
                    {
                        // For an S2F42 reply only item 1, the HCACK byte, is checked, and a
                        // conversation is tracked only when it equals 4 (the command will finish
                        // later, signalled by an event); any other value or an empty item ends here
                        // with nothing registered. An empty or missing item 1 may throw instead of
                        // returning.
                        if (transaction.Secondary.Root.Item(1).IsEmpty) return;
                        else if ((byte)transaction.Secondary.Root.Item(1).Value != 4) return;
                    }
                    else
                    {
                        // For every key other than S2F42, the root must be a non-empty single
                        // value equal to 0. Otherwise no conversation is registered.
                        if (transaction.Secondary.Root.IsEmpty) return;
                        else if ((byte)transaction.Secondary.Root.Value != 0) return;
                    }
                    #endregion

                    // The live entry shares the template's key and its follow-up list object. It
                    // also gets its own transaction, owner string and expiry.
                    var conversation = new PendingConversation();
                    conversation.SetKey(_expectations[key].GetKey());
                    conversation.SetTransactionKeys(_expectations[key].GetTransactionKeys());
                    conversation.Transaction = transaction;
                    try
                    {
                        // The owner becomes the template owner plus "," plus item 1 of the
                        // primary's root. For example, "S2F41" and an item value X give "S2F41,X".
                        // If reading the item throws, only the template owner is kept.
                        conversation.SetOwnerId((transaction.Primary.Root.Item(1).Value).ToString());
                        conversation.SetOwnerId(_expectations[key].GetOwnerId() + "," + conversation.GetOwnerId());
                    }
                    catch (Exception)
                    {
                        conversation.SetOwnerId(_expectations[key].GetOwnerId());
                    }
                    lock (_syncRoot)
                    {
                        // The expiry is set 45 seconds ahead on the local clock, the same clock
                        // that CheckTimeouts compares against.
                        conversation.SetExpiry(DateTime.Now.AddSeconds(45));
                        _pending.Add(conversation);
                    }
                }
            }
        }

        /// <summary>
        /// A received primary whose SxFy is in _replyLookup removes the first pending conversation
        /// with the mapped key, and only that one. For example, a received S6F11 removes the oldest
        /// pending S2F42 entry. If no entry matches, nothing happens.
        /// </summary>
        private void CompleteConversation(Ralvelix.RenraTec.SECSEventType eventType, Ralvelix.RenraTec.SECSTransaction transaction, Ralvelix.RenraTec.SECSErrors error)
        {
            if (eventType == Ralvelix.RenraTec.SECSEventType.PrimaryRcvd && transaction != null && transaction.Primary != null && error == Ralvelix.RenraTec.SECSErrors.None)
            {
                string key = string.Format("S{0}F{1}", transaction.Primary.Stream, transaction.Primary.Function);
                if (_replyLookup.ContainsKey(key))
                {
                    lock (_syncRoot)
                    {
                        int index = -1;
                        for (int i = 0; i < _pending.Count; i++)
                        {
                            if (_pending[i].GetKey() == _replyLookup[key])
                            {
                                index = i;
                                break;
                            }
                        }
                        if (index != -1)
                        {
                            _pending.RemoveAt(index);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The caller must hold _syncRoot, as DoWork does. Expired indices are gathered in
        /// ascending order and then reversed, so each RemoveAt leaves the remaining lower indices
        /// valid. For example, expired indices 1 and 3 are removed as 3, then 1.
        /// </summary>
        private void CheckTimeouts()
        {
            var temp = new List<int>();
            for (int i = 0; i < _pending.Count; i++)
            {
                if (_pending[i].GetExpiry() < DateTime.Now)
                    temp.Add(i);
            }

            temp.Reverse();
            foreach (var v in temp)
            {
                var conversation = _pending[v];
                _pending.RemoveAt(v);
                // The S9F9 comes from the library's "S9F9" transaction template. Item 1 is set to
                // the joined follow-up keys and item 2 to the owner string, and a
                // ConversationTimeout error is then raised for the original transaction.
                var tran = _port.Library.ReadTransaction("S9F9");
                tran.Primary.Root.Item(1).Value = conversation.JoinTransactionKeys();
                tran.Primary.Root.Item(2).Value = conversation.GetOwnerId();
                _port.Send(tran);
                _port.RaiseStatusChanged(Ralvelix.RenraTec.SECSEventType.Error, conversation.Transaction, Ralvelix.RenraTec.SECSErrors.ConversationTimeout,
                        App.ErrorMessages.SecsErrorMessages.GetErrorMessage(Ralvelix.RenraTec.SECSErrors.ConversationTimeout));
            }
        }
        //End Check Set

        private void PrepareDefaultReply(Ralvelix.RenraTec.SECSEventType eventType, Ralvelix.RenraTec.SECSTransaction transaction)
        {
            // Only received primaries with the W-bit set get a reply. The transaction's Secondary
            // is replaced by the library definition's Secondary for the same SxFy, if such a
            // definition exists. This runs before any check and on host ports too.
            if (eventType == Ralvelix.RenraTec.SECSEventType.PrimaryRcvd && transaction != null && transaction.Primary != null && _port.Library != null && transaction.Primary.WBit)
            {
                var definition = _port.Library.ReadTransaction(string.Format("S{0}F{1}", transaction.Primary.Stream, transaction.Primary.Function));
                if (definition != null)
                    transaction.Secondary = definition.Secondary;
            }
        }

        private bool IsHost()
        {
            // The role flag is read from the HSMS parameters for an HSMS port and from the SECS-I
            // parameters for any other port type.
            var b = _port.PortType == Ralvelix.RenraTec.eSECS_PORT_TYPE.HSMS ? _port.HsmsParameters.IsHost : _port.Secs1Parameters.IsHost;
            return b;
        }

        /// <summary>
        /// Sends a one-way stream 9 primary with the W-bit off, so no reply is expected. The port's
        /// device ID is used, and the body is a single binary item whose value is replaced with the
        /// given bytes. Function 9 starts from a different item template than the other functions.
        /// </summary>
        private void SendS9Message(int function, byte[] data)
        {
            var tran = new Ralvelix.RenraTec.SECSTransaction();
            var ms = new Ralvelix.RenraTec.SECSMessage();
            tran.Primary = ms;
            ms.Transaction = tran;
            ms.SetDeviceId(_port.DeviceID);
            ms.Stream = 9;
            ms.Function = function;
            ms.WBit = false;
            tran.DeviceID = ms.GetDeviceId();
            tran.ExpectReply = ms.WBit;
            var si = function == 9 ? new Ralvelix.RenraTec.SECSItem(Ralvelix.RenraTec.eSECS_FORMAT.BINARY, "010309")
                                          : new Ralvelix.RenraTec.SECSItem(Ralvelix.RenraTec.eSECS_FORMAT.BINARY, "010101");
            si.Value = data;
            ms.Root = si;
            _port.Send(tran);
        }

        /// <summary>
        /// Returns true at the first candidate definition that matches, and copies that
        /// definition's Name and Description onto the incoming message. Two header-only messages
        /// (both roots null) count as a match.
        /// </summary>
        private bool MatchMessage(Ralvelix.RenraTec.SECSMessage msg, IEnumerable<Ralvelix.RenraTec.SECSMessage> list)
        {
            foreach (var v in list)
            {
                if (msg.Root == null && v.Root == null)
                {
                    msg.Name = v.Name;
                    msg.Description = v.Description;
                    return true;
                }

                // Exactly one side lacking a body does not match this definition; the remaining
                // candidate definitions are still tried.
                if (msg.Root == null || v.Root == null) continue;
                Ralvelix.RenraTec.SECSItem si = msg.Root;
                Ralvelix.RenraTec.SECSItem si2 = v.Root;
                // The roots are passed by reference to the library's item matcher. Whether they
                // match decides which definition names the message.
                if (_port.Library.MatchItems(ref si, ref si2))
                {
                    msg.Name = v.Name;
                    msg.Description = v.Description;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each _expectations entry pairs a reply SxFy with its follow-up keys and an owner string.
        /// Each _replyLookup entry maps one follow-up key back to its reply key. For example,
        /// sending S1F13 with a zero root registers an S1F13 conversation, which a received S1F2,
        /// S1F14, S1F59 or S1F60 closes.
        /// </summary>
        private void InitializeConversations()
        {
            _expectations["S2F42"] = new PendingConversation("S2F42", new List<string> { "S6F11" }, "S2F41");

            _replyLookup["S6F11"] = "S2F42";

            _expectations["S1F13"] = new PendingConversation("S1F13", new List<string> { "S1F2", "S1F14", "S1F59", "S1F60" }, "S1F13");

            _replyLookup["S1F2"] = "S1F13";
            _replyLookup["S1F14"] = "S1F13";
            _replyLookup["S1F59"] = "S1F13";
            _replyLookup["S1F60"] = "S1F13";

            _expectations["S6F12"] = new PendingConversation("S6F12", new List<string> { "S6F1", "S6F17", "S6F4", "S6F7", "S6F12" }, "S6F11");

            _replyLookup["S6F1"] = "S6F12";
            _replyLookup["S6F17"] = "S6F12";
            _replyLookup["S6F4"] = "S6F12";
            _replyLookup["S6F7"] = "S6F12";

            _expectations["S2F34"] = new PendingConversation("S2F34", new List<string> { "S2F38" }, "S2F41");

            _replyLookup["S2F38"] = "S2F34";

            _expectations["S2F16"] = new PendingConversation("S2F16", new List<string> { "S2F18" }, "S2F35");

            _replyLookup["S2F18"] = "S2F16";

            _expectations["S2F26"] = new PendingConversation("S2F26", new List<string> { "S2F27" }, "S2F41");

            _replyLookup["S2F27"] = "S2F26";

            _expectations["S2F22"] = new PendingConversation("S2F22", new List<string> { "S2F23" }, "S2F41");

            _replyLookup["S2F23"] = "S2F22";

            _expectations["S6F14"] = new PendingConversation("S6F14", new List<string> { "S6F13" }, "S6F11");

            _replyLookup["S6F13"] = "S6F14";

            _expectations["S1F17"] = new PendingConversation("S1F17", new List<string> { "S1F18" }, "S1F13");

            _replyLookup["S1F18"] = "S1F17";

            _expectations["S2F30"] = new PendingConversation("S2F30", new List<string> { "S2F33", "S2F35", "S2F37", "S2F45", "S2F39", "S2F47" }, "S2F41");

            _replyLookup["S2F33"] = "S2F30";
            _replyLookup["S2F35"] = "S2F30";
            _replyLookup["S2F37"] = "S2F30";
            _replyLookup["S2F45"] = "S2F30";
            _replyLookup["S2F39"] = "S2F30";
            _replyLookup["S2F47"] = "S2F30";

            _expectations["S2F14"] = new PendingConversation("S2F14", new List<string> { "S2F50" }, "S2F41");

            _replyLookup["S2F50"] = "S2F14";

            _expectations["S5F5"] = new PendingConversation("S5F5", new List<string> { "S5F6" }, "S5F4");

            _replyLookup["S5F6"] = "S5F5";

            _expectations["S5F3"] = new PendingConversation("S5F3", new List<string> { "S5F4", "S5F8" }, "S5F4");

            _replyLookup["S5F4"] = "S5F3";
            _replyLookup["S5F8"] = "S5F3";
        }
        #endregion Main Features

        public override string Name
        {
            get { return "SET CONVERSITON CHECK"; }
        }

        #region Worker Method
        /// <summary>
        /// Polls every 200 ms while IsRunning. CheckTimeouts runs under _syncRoot only when entries
        /// are pending. Any exception is swallowed and followed by the same pause, so a failed
        /// timeout report does not end the loop.
        /// </summary>
        protected override void DoWork()
        {
            while (IsRunning)
            {
                try
                {
                    if (_pending.Count > 0)
                    {
                        lock (_syncRoot)
                        {
                            CheckTimeouts();
                        }
                        Thread.Sleep(200);
                    }
                    else
                    {
                        Thread.Sleep(200);
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(200);
                }
            }
        }
        #endregion Worker Method

        #region Internal Declare Class
        /// <summary>
        /// Serves both as a fixed template in _expectations, which has no transaction or expiry
        /// set, and as a live entry in _pending. Its static constructor validates the license the
        /// same way the outer class does.
        /// </summary>
        [LicenseProvider(typeof(LicenseSupport.LicenseKeyProvider))]
        private class PendingConversation
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string _key;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private Ralvelix.RenraTec.SECSTransaction _transaction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private List<string> _transactionKeys;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string _ownerId;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private DateTime _expiry;

            static PendingConversation()
            {
                LicenseManager.Validate(typeof(PendingConversation));
            }

            public PendingConversation()
            {
            }

            public PendingConversation(string key, List<string> transactionKeys, string ownerId)
            {
                SetKey(key);
                SetTransactionKeys(transactionKeys);
                SetOwnerId(ownerId);
            }

            public string GetKey() => _key;
            public void SetKey(string value) => _key = value;
            public Ralvelix.RenraTec.SECSTransaction Transaction { get => _transaction; set => _transaction = value; }
            public List<string> GetTransactionKeys() => _transactionKeys;
            public void SetTransactionKeys(List<string> value) => _transactionKeys = value;
            public string GetOwnerId() => _ownerId;
            public void SetOwnerId(string value) => _ownerId = value;
            public DateTime GetExpiry() => _expiry;
            public void SetExpiry(DateTime value) => _expiry = value;

            /// <summary>
            /// Joins the follow-up keys with commas and no trailing comma. For example,
            /// {"S1F2","S1F14"} gives "S1F2,S1F14", a null list gives "None", and an empty list
            /// gives an empty string.
            /// </summary>
            public string JoinTransactionKeys()
            {
                if (GetTransactionKeys() == null) return "None";
                else
                {
                    var sb = new StringBuilder();
                    foreach (string s in GetTransactionKeys())
                    {
                        sb.Append(s);
                        sb.Append(",");
                    }
                    return sb.ToString().TrimEnd(',');
                }
            }
        }
        #endregion Internal Declare Class
    }
}
