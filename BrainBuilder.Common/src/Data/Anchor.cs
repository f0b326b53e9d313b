/*
 * Holds a fixed pair of integers and prints it as <First,Second>, for example <3,7>.
 */
namespace BrainBuilder.Common.Data
{
    public class Anchor
    {
        public readonly int First;
        public readonly int Second;

        public override string ToString()
        {
            return string.Format("<{0},{1}>", First, Second);
        }
    }
}
