/*
 * Static helpers shared by the driver: classify an element by its Kind prefix, reverse a byte
 * range in place, read an embedded text resource, and step an index around a closed range.
 */
using System;
using System.IO;
using System.Reflection;

using InSAT.MasterOpc.Common;

namespace LanvoTia {
    internal class Common {
        public enum KindOfItem { UNKNOWN, ITEM, GROUP };
        public const int IDLE = 0;

        public static KindOfItem GetKindOfItem(IElementOptions options) {
            if(options.Kind.StartsWith("DriverItem_")) return KindOfItem.ITEM;
            else if(options.Kind.StartsWith("Group_")) return KindOfItem.GROUP;
            return KindOfItem.UNKNOWN;
        }
        public static void ReverseBytes(byte[] buffer, int offset, int length) {
            // Swaps mirrored pairs up to the middle, so with an odd length the centre byte stays
            // put; length 3 swaps only offset and offset+2.
            for(int i = 0; i < length / 2; i++) {
                byte tmp = buffer[offset + length - 1 - i];
                buffer[offset + length - 1 - i] = buffer[offset + i];
                buffer[offset + i] = tmp;
            }
        }
        public static String GetStringResource(String resource, IServices Services) {
            String result = "";
            try {
                using(Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
                    if(stream != null) {
                        using(StreamReader reader = new StreamReader(stream)) {
                            result = reader.ReadToEnd();
                        }
                    }
                }
            } catch(Exception ex) {
                // On a read failure the message is logged if Services is given; like a missing
                // resource, it returns an empty string.
                if(Services != null) Services.Logger.AddMessage(ex.Message);
            }
            return result;
        }
        /// <summary>
        /// The range is inclusive and wraps: with min 0 and max 3, index 3 gives 0, and GetPrevIdx
        /// of 0 gives 3.
        /// </summary>
        public static int GetNextIdx(int Idx, int min, int max) {
            if(Idx >= max) Idx = min;
            else Idx++;
            return Idx;
        }
        public static int GetPrevIdx(int Idx, int min, int max) {
            if(Idx <= min) Idx = max;
            else Idx--;
            return Idx;
        }
    }
}
