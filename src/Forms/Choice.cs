// A combo entry: the label it shows and the value it stands for (as Choice in src/UI/Page.cs).
namespace WarioLauncher
{
    public sealed class Choice
    {
        public readonly string Label;
        public readonly object Value;

        public Choice(string label, object value) { Label = label; Value = value; }

        public override string ToString() { return Label; }
    }
}
