// Stand-in of the maker's type ArcanumLib.Common.ChatFormatUtil: chat text markup (coloured font tags, alert prefix).
namespace ArcanumLib.Common
{
    public static class ChatFormatUtil
    {
        public const string AlertColor = "#ff8c5a";

        /// <summary>The text in a VTML font tag of the colour.</summary>
        public static string Font(string text, string color) => "<font color=\"" + color + "\">" + text + "</font>";

        /// <summary>The text after a coloured "[!]" alert mark.</summary>
        public static string PrefixAlert(string text) => Font("[!]", AlertColor) + " " + text;
    }
}
