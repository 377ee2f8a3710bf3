using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace PrireRel.Communication {
    // What was known when a connection to the motor was found to be lost: how it failed, on which
    // thread, when the motor last spoke and what had been sent to it.
    public class ConnectionLostEventArgs : EventArgs {
        public ConnectionLostEventArgs(ConnectionLossKind kind, Exception error, string threadName,
            DateTime foundAt, DateTime? lastReceivedAt, IList<SentCommand> recentSends) {
            Kind = kind;
            Error = error;
            SocketError = SocketErrorOf(error);
            ThreadName = threadName;
            FoundAt = foundAt;
            LastReceivedAt = lastReceivedAt;
            // ReadOnlyCollection wraps the list without copying it, so later changes to the
            // caller's list show here. A null list becomes empty.
            RecentSends = new ReadOnlyCollection<SentCommand>(recentSends ?? new List<SentCommand>());
        }

        // how the connection was found to be gone
        public ConnectionLossKind Kind { get; private set; }
        // the exception behind the loss, if there was one
        public Exception Error { get; private set; }
        // the socket error code, where the error or its inner exception carries one
        public SocketError? SocketError { get; private set; }
        // the thread that found the loss
        public string ThreadName { get; private set; }
        /// <summary>
        /// when the loss was found; Describe prints only its time of day, to the millisecond
        /// </summary>
        public DateTime FoundAt { get; private set; }
        // when the motor last sent anything; null when nothing was received
        public DateTime? LastReceivedAt { get; private set; }
        // the most recent commands sent to the motor; empty when nothing had been sent
        public ReadOnlyCollection<SentCommand> RecentSends { get; private set; }

        static SocketError? SocketErrorOf(Exception error) {
            // Only the error and its direct inner exception are searched; a SocketException nested
            // deeper gives null.
            var socket = (error as SocketException) ?? (error == null ? null : error.InnerException as SocketException);
            return socket == null ? null : socket.SocketErrorCode;
        }

        string KindText {
            get {
                switch (Kind) {
                    case ConnectionLossKind.SendFailed:
                        return "a send failed";
                    case ConnectionLossKind.ReadFailed:
                        return "a read failed";
                    case ConnectionLossKind.PortClosed:
                        return "the serial port closed under it (its adapter was unplugged)";
                    // Any other kind, including values no case names, reads as the motor closing
                    // the connection.
                    default:
                        return "the motor closed the connection";
                }
            }
        }

        // one line for the log
        public string Describe() {
            var text = new StringBuilder(KindText);
            if (Error != null) {
                text.Append(" (").Append(Error.GetType().Name).Append(": ").Append(Error.Message);
                // SocketError can only be set when Error is, so it is printed only inside this
                // bracket.
                if (SocketError != null)
                    text.Append("; socket error ").Append(SocketError.Value).Append(", ").Append((int)SocketError.Value);
                text.Append(")");
            }
            // A null thread name prints as empty quotes.
            text.Append(", found on thread \"").Append(ThreadName).Append("\" at ").Append(FoundAt.ToString("HH:mm:ss.fff"));
            text.Append(LastReceivedAt == null ? "; nothing received from the motor" : "; the motor last sent at " + LastReceivedAt.Value.ToString("HH:mm:ss.fff"));
            text.Append(RecentSends.Count == 0 ? "; nothing sent" : "; last sent: " + string.Join(", ", RecentSends.Select(s => s.ToString())));
            return text.ToString();
        }
    }
}
