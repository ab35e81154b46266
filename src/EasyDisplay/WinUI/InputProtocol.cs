/*
 * Turns pointer, wheel, text and key input into one-line JSON messages tagged by a "t" field.
 * Numbers use the invariant culture, so decimals always use a dot. TryPress converts Windows
 * virtual-key codes to the other side's key codes through MacKeys.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace EasyDisplay.WinUI
{
    // JSON text protocol sent to the Mac side.
    internal static class InputProtocol
    {
        /// <summary>
        /// Only these keys have a mapping, and any other virtual key makes TryPress return false.
        /// </summary>
        public static readonly IReadOnlyDictionary<uint, ushort> MacKeys = new Dictionary<uint, ushort>
        {
            { 8,  51 }, // VK_BACK            -> Delete
            { 13, 36 }, // VK_RETURN          -> Return
            { 9,  48 }, // VK_TAB             -> Tab
            { 27, 53 }, // VK_ESCAPE
            { 37, 123 }, { 39, 124 }, { 40, 125 }, { 38, 126 }, // arrows
            { 46, 117 }, // VK_DELETE          -> forward delete
            { 36, 115 }, // VK_HOME
            { 35, 119 }, // VK_END
            { 33, 116 }, // VK_PRIOR          -> Page Up
            { 34, 121 }, // VK_NEXT           -> Page Down
        };

        /// <summary>
        /// Coordinates always have four decimals. For example, Point("move", 0.5, 0.25) gives
        /// {"t":"move","x":0.5000,"y":0.2500}. The doubled braces stand for literal braces.
        /// </summary>
        public static string Point(string type, double x, double y) =>
            string.Format(CultureInfo.InvariantCulture, "{{\"t\":\"{0}\",\"x\":{1:0.0000},\"y\":{2:0.0000}}}", type, x, y);

        /// <summary>
        /// dx is always 0, and the wheel value is passed through unscaled, so 120 gives "dy":120.
        /// </summary>
        public static string Scroll(int wheelDelta) =>
            string.Format(CultureInfo.InvariantCulture, "{{\"t\":\"scroll\",\"dx\":0,\"dy\":{0}}}", wheelDelta);

        /// <summary>
        /// Serialize returns a quoted, escaped JSON string, so quotes or control characters in the
        /// text cannot break the message.
        /// </summary>
        public static string Text(string text) =>
            "{\"t\":\"key\",\"text\":" + JsonSerializer.Serialize(text, TextOptions) + "}";

        public static string Press(ushort macKeyCode) =>
            string.Format(CultureInfo.InvariantCulture, "{{\"t\":\"press\",\"code\":{0}}}", macKeyCode);

        public static bool TryPress(uint virtualKey, out string message)
        {
            if (MacKeys.TryGetValue(virtualKey, out var code)) { message = Press(code); return true; }
            // When there is no mapping, message is empty rather than null.
            message = string.Empty;
            return false;
        }

        // Non-HTML-escaping so plain characters travel as-is in the text protocol.
        private static readonly JsonSerializerOptions TextOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
    }
}
