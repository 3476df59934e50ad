/*
 * Process data points: the tag the CGI scripts take and the parse of the value they answer.
 * Tag form: PDP,[count],<media><address>[\[element\]],<format>, e.g. PDP,,R100,d or PDP,,STATUS,s.
 */
using System;
using System.Collections;
using System.Globalization;

namespace ZALRIVO.LibCgi {
    /// <summary>A process data point as CgiPcdConnection reads and writes it.</summary>
    public interface IPdp {
        /// <summary>The tag sent to readVal/writeVal/OrderValues/setValues.</summary>
        string Tag { get; }
        /// <summary>The kind of PCD the tag is written for.</summary>
        PcdType PcdType { get; }
        /// <summary>Number of elements the tag covers.</summary>
        int Count { get; }
        /// <summary>The memory area.</summary>
        MediaType Media { get; }
        /// <summary>Turns the PCD's answer into the value's type.</summary>
        object Parse(string value);
    }

    /// <summary>
    /// A classic PCD's PDP. Parse returns bool for a single input/output/flag in binary, BitArray for
    /// other binaries, int for decimal, float for float and the string itself for the other formats.
    /// </summary>
    public class Pdp : IPdp {
        private readonly MediaType media;
        private readonly int address;
        private readonly int count = 1;
        private readonly int element = -1;
        private readonly bool single;
        private readonly Format format;

        /// <summary>A PDP without address (the PCD's status).</summary>
        public Pdp(MediaType media) : this(media, 0, Format.Text) { }

        /// <summary>A single element.</summary>
        public Pdp(MediaType media, int address, Format format) {
            this.media = media;
            this.address = address;
            this.format = format;
            this.single = true;
        }

        /// <summary>A range of <paramref name="countOrElement"/> elements, or element <paramref name="countOrElement"/> of a DB.</summary>
        public Pdp(MediaType media, int address, int countOrElement, Format format) {
            this.media = media;
            this.address = address;
            this.format = format;
            if (media == MediaType.DB) {
                this.element = countOrElement;
                this.single = true;
            } else this.count = countOrElement;
        }

        public MediaType Media { get { return this.media; } }
        public PcdType PcdType { get { return PcdType.Classic; } }
        public int Count { get { return this.count; } }

        public string Tag {
            get {
                string area;
                switch (this.media) {
                case MediaType.Input: area = "I"; break;
                case MediaType.Output: area = "O"; break;
                case MediaType.Flag: area = "F"; break;
                case MediaType.Register: area = "R"; break;
                case MediaType.Counter: area = "C"; break;
                case MediaType.Timer: area = "T"; break;
                case MediaType.Text: area = "TEXT"; break;
                case MediaType.DB: area = "DB"; break;
                default: area = "STATUS"; break;
                }
                if (this.media != MediaType.Status) area += this.address.ToString(CultureInfo.InvariantCulture);
                if (this.element >= 0) area += "[" + this.element.ToString(CultureInfo.InvariantCulture) + "]";
                return "PDP," + (this.single ? "" : this.count.ToString(CultureInfo.InvariantCulture)) + "," + area + "," + FormatCode(this.format);
            }
        }

        private static string FormatCode(Format format) {
            switch (format) {
            case Format.Binary: return "b";
            case Format.Decimal: return "d";
            case Format.DecimalWithComma: return "c";
            case Format.Hex: return "h";
            case Format.Float: return "f";
            case Format.Clock: return "k";
            case Format.Times: return "t";
            default: return "s";
            }
        }

        public object Parse(string value) {
            switch (this.format) {
            case Format.Binary:
                string bits = value.Trim();
                if (this.single && (this.media == MediaType.Input || this.media == MediaType.Output || this.media == MediaType.Flag)) {
                    if (bits != "0" && bits != "1") throw new FormatException("Not a binary value: " + value);
                    return bits == "1";
                }
                BitArray ba = new BitArray(bits.Length);
                for (int i = 0; i < bits.Length; i++) {
                    if (bits[i] != '0' && bits[i] != '1') throw new FormatException("Not a binary value: " + value);
                    ba[i] = bits[i] == '1';
                }
                return ba;
            case Format.Decimal:
                return int.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            case Format.Float:
                return float.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            default:
                return value;
            }
        }
    }
}
