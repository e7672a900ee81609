/*
 * Event data holding a message text, a timestamp and a System.Drawing Color, each kept in a
 * private field behind a plain property; Serializable lets instances be serialized with those
 * fields.
 */
using System;
using System.Drawing;

namespace SELLERO
{
    [Serializable]
    public class MessageFromServiceEventArgs : EventArgs
    {
        DateTime when;

        public DateTime When
        {
            get { return when; }
            set { when = value; }
        }

        string message;

        public string Message
        {
            get { return message; }
            set { message = value; }
        }
        Color color;

        public Color Color
        {
            get { return color; }
            set { color = value; }
        }
    }
}
