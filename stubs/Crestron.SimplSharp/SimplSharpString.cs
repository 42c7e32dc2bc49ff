// Stand-in for the control processor's library (Crestron.SimplSharp), which no registry serves:
// only the members the client uses. A string as handed to the client's string handlers.
namespace Crestron.SimplSharp
{
    public class SimplSharpString
    {
        readonly string text;

        SimplSharpString(string text)
        {
            this.text = text;
        }

        public static implicit operator SimplSharpString(string text)
        {
            return new SimplSharpString(text);
        }

        public override string ToString()
        {
            return text;
        }
    }
}
