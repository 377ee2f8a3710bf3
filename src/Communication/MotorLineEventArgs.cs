/*
 * Carries a line of text and its MotorLineKind to event handlers; the class sets both only in its
 * constructor.
 */
using System;

namespace PrireRel.Communication {
    public class MotorLineEventArgs : EventArgs {
        public MotorLineEventArgs(string line, MotorLineKind kind) {
            Line = line;
            Kind = kind;
        }

        public string Line { get; private set; }
        public MotorLineKind Kind { get; private set; }
    }
}
