/*
 * Represents a video time code as a frame count within one day plus a day counter, at a rate given
 * by a time scale over a frame duration, whose rounded-up quotient (the modulus) is the number of
 * frame labels per second. The count and the hours, minutes, seconds and frames fields are kept in
 * step by two conversions: TimeToFrames turns fields into a count and FramesToTime does the
 * reverse, both skipping drop-frame labels when enabled. Parsing, arithmetic and formatting all go
 * through this pair, and TimeCodeConverter exposes the string form to component-model type
 * conversion.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
namespace Obratia.Soa.Media
{
	[TypeConverter(typeof(TimeCodeConverter))]
	public class TimeCode : IComparable<TimeCode>, IComparable
	{


		/// <summary>
		/// Through the rate constructor, 25 gives scale 25, duration 1, modulus 25, and 29.97 gives
		/// scale 2997, duration 100, modulus 30.
		/// </summary>
		public static readonly TimeCode Pal = new TimeCode(25D, false);
		public static readonly TimeCode NtscNonDropFrame = new TimeCode(29.97, false);
		public static readonly TimeCode NtscDropFrame = new TimeCode(29.97, true);
		public static string LongTimeFormat = "00:00:00.000@##.###";
		public static string ShortTimeCodeFormat = "00:00:00:00";
		public static string ShortTimeCodeFormatDrop = "00:00:00;00";
		public static string LongTimeCodeFormat = "00:00:00:00@##.###";
		public static string FracSecondsTimeCodeFormat = "00:00:00.000";
		public const string ShortTimeFormat = "00:00:00.000";
		public const string HoursMinutesSecondsFormat = "00:00:00";

		/// <summary>
		/// Two nulls are equal and one null is not; otherwise scale, duration, drop flag, frame
		/// count and days must all match, while modulus and the displayed fields are not compared.
		/// </summary>
		public static bool operator ==(TimeCode a, TimeCode b)
		{
			if ((object)a == null && (object)b == null)
			{
				return true;
			}
			if ((object)a == null || (object)b == null)
			{
				return false;
			}
			if (a.scale != b.scale)
			{
				return false;
			}
			if (a.duration != b.duration)
			{
				return false;
			}
			if (a.drop != b.drop)
			{
				return false;
			}
			if (a.frames != b.frames)
			{
				return false;
			}
			if (a.days != b.days)
			{
				return false;
			}
			return true;
		}

		public static bool operator !=(TimeCode a, TimeCode b)
		{
			if ((object)a == null && (object)b == null)
			{
				return false;
			}
			if ((object)a == null || (object)b == null)
			{
				return true;
			}
			if (a.scale != b.scale)
			{
				return true;
			}
			if (a.duration != b.duration)
			{
				return true;
			}
			if (a.drop != b.drop)
			{
				return true;
			}
			if (a.frames != b.frames)
			{
				return true;
			}
			if (a.days != b.days)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Ordering looks at days first and then at the frame count, with no regard to rate; the
		/// int overloads compare only the count within the day.
		/// </summary>
		public static bool operator >(TimeCode a, TimeCode b)
		{
			if (a.days != b.days)
			{
				return a.days > b.days;
			}
			return a.frames > b.frames;
		}
		public static bool operator >(TimeCode a, int b)
		{
			return a.frames > b;
		}
		public static bool operator <(TimeCode a, TimeCode b)
		{
			if (a.days != b.days)
			{
				return a.days < b.days;
			}
			return a.frames < b.frames;
		}
		public static bool operator <(TimeCode a, int b)
		{
			return a.frames < b;
		}
		public static bool operator >=(TimeCode a, TimeCode b)
		{
			if (a.days != b.days)
			{
				return a.days >= b.days;
			}
			return a.frames >= b.frames;
		}
		public static bool operator >=(TimeCode a, int b)
		{
			return a.frames >= b;
		}
		public static bool operator <=(TimeCode a, TimeCode b)
		{
			if (a.days != b.days)
			{
				return a.days <= b.days;
			}
			return a.frames <= b.frames;
		}
		public static bool operator <=(TimeCode a, int b)
		{
			return a.frames <= b;
		}

		/// <summary>
		/// The result takes a's rate and drop flag, and b's counts are added as raw numbers. The
		/// TotalFrames setter carries one midnight into days, e.g. at 25 fps (midnight 2160000)
		/// 2159990 + 20 frames give frame 10 of the next day.
		/// </summary>
		public static TimeCode operator +(TimeCode a, TimeCode b)
		{
			TimeCode timeCode = new TimeCode(a.scale, a.duration, a.modulus, a.drop);
			timeCode.days = a.days + b.days;
			timeCode.TotalFrames = a.frames + b.frames;
			return timeCode;
		}

		public static TimeCode operator +(TimeCode a, int b)
		{
			TimeCode timeCode = new TimeCode(a.scale, a.duration, a.modulus, a.drop);
			timeCode.days = a.days;
			timeCode.TotalFrames = a.frames + b;
			return timeCode;
		}

		/// <summary>
		/// A negative frame result borrows one midnight, but days is lowered only when it is above
		/// zero.
		/// </summary>
		public static TimeCode operator -(TimeCode a, TimeCode b)
		{
			TimeCode timeCode = new TimeCode(a.scale, a.duration, a.modulus, a.drop);
			timeCode.days = a.days - b.days;
			timeCode.TotalFrames = a.frames - b.frames;
			return timeCode;
		}
		public static TimeCode operator -(TimeCode a, int b)
		{
			TimeCode timeCode = new TimeCode(a.scale, a.duration, a.modulus, a.drop);
			timeCode.days = a.days;
			timeCode.TotalFrames = a.frames - b;
			return timeCode;
		}

		public static TimeCode FromDecimal(TimeCodeTime time, double rate, bool drop)
		{
			TimeCode timecode = new TimeCode(rate, drop);
			timecode.FromDecimal(time);
			return timecode;
		}

		public static TimeCode FromDecimal(TimeCodeTime time, long scale, long duration, int modulus, bool drop)
		{
			TimeCode timecode = new TimeCode(scale, duration, modulus, drop);
			timecode.FromDecimal(time);
			return timecode;
		}

		public static TimeCode FromTime(TimeCodeTime time, double rate, bool drop)
		{
			TimeCode timecode = new TimeCode(rate, drop);
			timecode.FromTime(time);
			return timecode;
		}

		/// <summary>
		/// Only hour, minute and second are used; the frame field stays 0.
		/// </summary>
		public static TimeCode FromDateTime(DateTime time, double rate, bool drop)
		{
			TimeCode timecode = new TimeCode(rate, drop);
			TimeCodeTime timeCodeTime = default;
			timeCodeTime.Hours = (byte)time.Hour;
			timeCodeTime.Minutes = (byte)time.Minute;
			timeCodeTime.Seconds = (byte)time.Second;
			timecode.FromTime(timeCodeTime);
			return timecode;
		}

		/// <summary>
		/// A fraction above 0.5 rounds up and exactly 0.5 rounds down, e.g. 1.5 s at 25 is 37.5,
		/// which gives 37 frames.
		/// </summary>
		public static TimeCode FromTimeSpan(TimeSpan time, double rate, bool drop)
		{
			TimeCode timecode = new TimeCode(rate, drop);
			double exactFrames = (double)time.TotalSeconds * rate;
			double roundedFrames = Math.Floor(exactFrames);
			double fraction = exactFrames - roundedFrames;
			if (fraction > 0.5)
			{
				roundedFrames += 1;
			}

			timecode.TotalFrames = (int)roundedFrames;
			return timecode;
		}
		/// <summary>
		/// Seconds are taken with the source's whole-number modulus, turned into ticks, then into
		/// frames at the target rate with the same rounding as FromTimeSpan, e.g. 50 frames at Pal
		/// are 2 s, which is 60 frames at 30.
		/// </summary>
		public static TimeCode ConvertToBase(TimeCode source, double rate, bool dropframe)
		{
			double seconds = (double)source.TotalFrames / (double)source.Modulus;
			double exactTicks = seconds * 10000000.0;
			var ticks = (long)exactTicks;
			TimeSpan span = new TimeSpan(ticks);
			TimeCode timecode = new TimeCode(rate, dropframe);
			double exactFrames = (double)span.TotalSeconds * (double)timecode.modulus;
			double roundedFrames = Math.Floor(exactFrames);
			double fraction = exactFrames - roundedFrames;
			if (fraction > 0.5)
			{
				roundedFrames += 1;
			}

			timecode.TotalFrames = (int)roundedFrames;
			return timecode;
		}
		public static TimeCode FromTime(TimeCodeTime time, long scale, long duration, int modulus, bool drop)
		{
			TimeCode timecode = new TimeCode(scale, duration, modulus, drop);
			timecode.FromTime(time);
			return timecode;
		}

		/// <summary>
		/// Text after '@' is the rate; otherwise a '.' or ',' means fractional seconds, read at
		/// 1000 frames per second so frames are milliseconds; otherwise an 11-character string is
		/// read with no rate, with ';' at index 8 marking drop frame.
		/// </summary>
		public static TimeCode Parse(string value)
		{
			CultureInfo provider = new CultureInfo(1033, false);
			// Consider that our time codes can also look like:
			// 01:00:00.000@23.976
			// Intuitively we might say let's parse this as a frame rate string, but
			// that won't work, since the @ denotes the _origin_ frame rate individually
			// expressed on this time code.

			// If we find an @ char, then chop it off... 
			int pos = value.IndexOf('@');
			if (pos < 0)
			{
				pos = value.IndexOf('.');
				if (pos < 0)
				{
					pos = value.IndexOf(',');
				}
				if (pos > 0)
				{
					return Parse(value, 1000, 1, 0x3e8);
				}

				if (value.Length == 11)
				{
					TimeCode timecode = new TimeCode((value[8] == ';'));
					timecode.FromString(value, false);
					return timecode;
				}

				throw new FormatException(string.Format("Value: \"{0}\" is not valid. Value must be in the format 'hh:mm:ss[:|;]ff@rr[.rrr]' or 'hh:mm:ss.ddd'", value));
			}

			string decimalstring = value.Substring(pos + 1);
			decimalstring = decimalstring.Replace(',', '.');
			double rate = double.Parse(decimalstring, provider.NumberFormat);

			return Parse(value.Substring(0, pos), rate);
		}
		/// <summary>
		/// The drop flag comes from ';' at index 8, and a drop flag with a modulus other than 30 or
		/// 60 throws from the constructor.
		/// </summary>
		public static TimeCode Parse(string value, double rate)
		{
			if (value.Length < 11)
			{
				throw new FormatException("TimeCode.Parse: timecode string must be in the form: 'hh:mm:ss[:|;]ff' or hh:mm:ss.mmm");
			}
			TimeCode timecode = new TimeCode(rate, value[8] == ';');
			timecode.FromString(value);
			return timecode;
		}
		public static TimeCode Parse(string value, long scale, long duration, int modulus)
		{
			if (value == null)
			{
				// With no text, drop is set when the whole-number quotient of scale by duration
				// differs from the modulus, e.g. 30000 / 1001 gives 29 against a modulus of 30.
				return new TimeCode(scale, duration, modulus, scale / duration != modulus);
			}
			TimeCode timecode = new TimeCode(scale, duration, modulus, value[8] == ';');
			timecode.FromString(value);
			return timecode;
		}


		/// <summary>
		/// The rate is multiplied by 10 up to three times until it is whole, so 29.97 becomes 2997
		/// over 100; a rate with more decimals is truncated after the third step. The modulus
		/// rounds the rate up, so 29.97 and 30 both use 30 labels per second.
		/// </summary>
		public TimeCode(double rate, bool drop)
		{
			double r = rate;
			duration = 1;
			for (int i = 0; i < 3; i++)
			{
				if (Math.Ceiling(r) == Math.Floor(r)) break;
				r *= 10;
				duration *= 10;
			}
			scale = (long)r;
			modulus = (int)Math.Ceiling(scale / (double)duration);
			this.drop = drop;
			if (this.drop && modulus != 30 && modulus != 60)
			{
				throw new ArgumentException("Drop frame is only applicable for p30, i60 and p60 systems.");
			}
			ComputeMidnight();
		}
		/// <summary>
		/// One day is modulus × 86400 frames, minus, for drop frame, the skipped labels: two per
		/// minute at 30 (four at 60) in the 54 minutes an hour that are not multiples of ten; at
		/// 29.97 drop that is 2592000 − 2592 = 2589408.
		/// </summary>
		void ComputeMidnight()
		{
			midnight = this.Modulus * 60 * 60 * 24;
			if (this.drop)
			{
				midnight -= 2 * 54 * 24 * (modulus / 30);
			}
		}

		public TimeCode(long scale, long duration, int modulus, bool drop)
		{
			this.scale = scale;
			this.duration = duration;
			this.modulus = modulus;
			this.drop = drop;
			if (this.drop && modulus != 30 && modulus != 60)
			{
				throw new ArgumentException("Drop frame is only applicable for p30, i60 and p60 systems.");
			}
			ComputeMidnight();
		}
		private bool frameRateSpecified = true;

		/// <summary>
		/// Used by Parse when no rate is given: modulus and midnight are 1 and FrameRateSpecified
		/// is false, so the fields are kept for display without a frame count being derived from
		/// them.
		/// </summary>
		public TimeCode(bool drop)
		{
			scale = 1;
			duration = 1;
			modulus = 1;
			this.drop = drop;
			frameRateSpecified = false;
			midnight = 1;
		}

		public bool FrameRateSpecified
		{
			get { return frameRateSpecified; }
		}


		/// <summary>
		/// Copies by formatting and re-parsing, so the copy keeps only what ToString writes.
		/// </summary>
		public TimeCode Clone()
		{
			return Parse(ToString());
		}

		/// <summary>
		/// Setting TimeScale or FrameDuration changes only that value; the modulus, midnight and
		/// frame count keep their earlier values.
		/// </summary>
		public long TimeScale
		{
			get { return scale; }
			set { scale = value; }
		}

		public long FrameDuration
		{
			get { return duration; }
			set { duration = value; }
		}

		public double FrameRate
		{
			get { return Math.Round(scale / (double)duration, 3); }
		}

		/// <summary>
		/// Setting Modulus or DropFrame recomputes midnight and the frame count from the current
		/// displayed fields.
		/// </summary>
		public int Modulus
		{
			get { return modulus; }
			set
			{
				modulus = value;
				TimeToFrames();
			}
		}

		public bool DropFrame
		{
			get { return drop; }
			set
			{
				drop = value;
				TimeToFrames();
			}
		}

		public Int16 Frames
		{
			get { return time.Frames; }
		}

		public Byte Seconds
		{
			get { return time.Seconds; }
		}

		public Byte Minutes
		{
			get { return time.Minutes; }
		}

		public Byte Hours
		{
			get { return time.Hours; }
		}

		public int Days
		{
			get { return days; }
		}


		[XmlIgnore]
		public int TotalFrames
		{
			get { return frames; }
			set
			{
				frames = value;
				FramesToTime();
			}
		}
		public int Midnight
		{
			get { return midnight; }
		}
		/// <summary>
		/// Uses the exact rational rate, e.g. 2997 frames at 2997/100 give 100 s; ToTimeSpan
		/// divides by the rounded FrameRate instead.
		/// </summary>
		public double TotalSeconds()
		{
			return (TotalFrames * (double)FrameDuration) / (TimeScale);
		}
		/// <summary>
		/// Carries or borrows at most one midnight, then splits the count into fields. For drop
		/// frame it first adds back the skipped labels, looping because the added labels can cross
		/// another minute: at 29.97 drop, 1800 frames give bcd 1 and f 1802, which stays in minute
		/// 1 and reads 00:01:00;02.
		/// </summary>
		void FramesToTime()
		{
			// Are we past midnight?
			if (frames >= midnight)
			{
				days++;
				frames -= midnight;
			}
			if (frames < 0)
			{
				if (days > 0) days--;
				frames += midnight;
			}
			int f = frames;
			if (drop)
			{
				int divisor = (this.modulus / 30) * 2;
				int prevBcd = 0;
				int bcd = 0;
				do
				{
					prevBcd = bcd;
					bcd = (f / (modulus * 60)) - (f / (modulus * 60 * 10));
					f += (bcd - prevBcd) * divisor;
				} while (bcd > prevBcd);
			}
			// With a zero modulus the divisions below would fail, so the fields are left as they
			// were.
			if (modulus == 0)
			{
				return;
			}

			time.Hours = (byte)(f / (3600 * modulus));
			f %= 3600 * modulus;
			time.Minutes = (byte)(f / (60 * modulus));
			f %= 60 * modulus;
			time.Seconds = (byte)(f / modulus);
			time.Frames = (short)(f % modulus);
		}
		/// <summary>
		/// The loop moves a skipped label (;00 or ;01 at 30, up to ;03 at 60, in minutes not
		/// divisible by ten) onto the first valid label, and the skipped labels of earlier minutes
		/// are then subtracted. Both 00:01:00;02 (1802 − 2) and 00:01:00;00 (1800 → 1802 − 2) end
		/// at 1800.
		/// </summary>
		void TimeToFrames()
		{
			ComputeMidnight();
			frames = time.Hours * 60 + time.Minutes;
			frames = frames * 60 + time.Seconds;
			frames = frames * modulus + time.Frames;
			if (drop)
			{
				int divisor = (this.modulus / 30) * 2;
				for (int i = 0; i < divisor; i++)
				{
					if ((frames % (modulus * 60) == i) && (frames % (modulus * 60 * 10) != i))
					{
						frames += (divisor - i);
						break;
					}
				}
				frames -= time.Hours * 54 * divisor;
				frames -= (time.Minutes / 10) * 9 * divisor;
				frames -= (time.Minutes % 10) * divisor;
			}
			if (frames >= midnight)
			{
				frames = frames - midnight;
			}
			if (frames < 0)
			{
				frames = midnight + frames;
			}
		}
		/// <summary>
		/// Running FramesToTime afterwards rewrites the fields from the count, so a skipped
		/// drop-frame label is stored as the label it maps to.
		/// </summary>
		public void FromTime(TimeCodeTime time)
		{
			this.time = time;
			TimeToFrames();
			FramesToTime();
		}
		/// <summary>
		/// Packs a value below 100 into two BCD digits, e.g. 45 becomes 0x45; DecimalToBinary
		/// unpacks 0x45 back to 45.
		/// </summary>
		public static byte BinaryToDecimal(byte value)
		{
			return (byte)(((value / 10) << 4) | (value % 10));
		}
		public static Int16 BinaryToDecimal(Int16 value)
		{
			return (Int16)(((value / 10) << 4) | (value % 10));
		}
		public static byte DecimalToBinary(byte value)
		{
			return (byte)(((value >> 4) * 10) + (value % 16));
		}
		public static Int16 DecimalToBinary(Int16 value)
		{
			return (Int16)(((value >> 4) * 10) + (value % 16));
		}
		/// <summary>
		/// Hours of 24 or more roll into days; out-of-range minutes, seconds or frames throw
		/// FormatException.
		/// </summary>
		void FromDecimal(TimeCodeTime time)
		{
			this.time.Hours = DecimalToBinary(time.Hours);
			if (this.time.Hours >= 24)
			{
				while (this.time.Hours >= 24)
				{
					days++;
					this.time.Hours = (byte)(this.time.Hours - 24);
				}
			}
			this.time.Minutes = DecimalToBinary(time.Minutes);
			if (this.time.Minutes >= 60)
			{
				throw new FormatException();
			}
			this.time.Seconds = DecimalToBinary(time.Seconds);
			if (this.time.Seconds >= 60)
			{
				throw new FormatException();
			}
			this.time.Frames = DecimalToBinary(time.Frames);
			if (this.time.Frames >= modulus)
			{
				throw new FormatException();
			}
			TimeToFrames();
		}
		/// <summary>
		/// Seconds are rounded to frames, and for drop frame the labels skipped within that span
		/// are subtracted, e.g. 60 s at 29.97 drop add 1800 − 2 = 1798 frames; hours and minutes
		/// come from the added seconds, not from the current position.
		/// </summary>
		public void AddSeconds(double seconds)
		{
			int numberOfFrames = (int)Math.Round(seconds * modulus);
			if (drop)
			{
				int divisor = (this.modulus / 30) * 2;
				int minutes = ((int)seconds / 60) % 60;
				int hours = ((int)seconds) / (60 * 60);
				numberOfFrames -= hours * 54 * divisor;
				numberOfFrames -= (minutes / 10) * 9 * divisor;
				numberOfFrames -= (minutes % 10) * divisor;
			}
			frames += numberOfFrames;
			FramesToTime();
		}
		public double FromTimeToSeconds()
		{
			return ToTimeSpan().TotalSeconds;
		}

		/// <summary>
		/// Reads fixed positions: hours 0–1, minutes 3–4 and seconds 6–7, with ':' or ';' at 2 and
		/// 5. Index 8 selects nothing for 'hh:mm:ss', ':' or ';' for frames at 9–10, or '.' or ','
		/// for fractional seconds.
		/// </summary>
		private void FromString(string value, bool frameRateSpecified)
		{
			TimeCodeTime t = new TimeCodeTime();
			if ((value[2] != ':') && value[2] != ';')
			{
				throw new FormatException("Timecode not of the format: 'hh[:|;]mm[:|;][ss[:|;]ff|.sss]'");
			}
			t.Hours = byte.Parse(value.Substring(0, 2));
			if (t.Hours >= 24)
			{
				while (t.Hours >= 24)
				{
					days++;
					t.Hours = (byte)(t.Hours - 24);
				}
			}
			if (value[5] != ':' && value[5] != ';')
			{
				throw new FormatException("Timecode not of the format: 'hh[:|;]mm[:|;][ss[:|;]ff|.sss]'");
			}
			t.Minutes = byte.Parse(value.Substring(3, 2));
			if (t.Minutes >= 60)
			{
				throw new FormatException("Timecode minutes value out of range, must be between 0 and 60.");
			}
			char sep = value.Length > 8 ? value[8] : '\0';
			switch (sep)
			{
				default:
					throw new FormatException("Unrecognized timecode format.");
				case '\0':
					t.Seconds = byte.Parse(value.Substring(6, 2));
					if (t.Seconds >= 60)
					{
						throw new FormatException("Timecode seconds value out of range, must be between 0 and 60.");
					}
					break;
				case ';':
				case ':':
					t.Seconds = byte.Parse(value.Substring(6, 2));
					if (t.Seconds >= 60)
					{
						throw new FormatException("Timecode seconds value out of range, must be between 0 and 60.");
					}
					t.Frames = byte.Parse(value.Substring(9, 2));
					if (frameRateSpecified && t.Frames >= modulus)
					{
						throw new FormatException("Timecode frame value out of range for specified framerate.");
					}
					break;
				// Fractional seconds are scaled by the modulus and truncated, e.g. '01.500' at
				// 1000 gives 1500, so second 1 and frame 500.
				case ',':
				case '.':
					CultureInfo provider = new CultureInfo(1033, false);
					string decimalstring = value.Substring(6);
					decimalstring = decimalstring.Replace(',', '.');
					int fractionalSeconds = (int)(double.Parse(decimalstring, provider.NumberFormat) * (modulus));
					t.Seconds = (byte)(fractionalSeconds / modulus);
					if (t.Seconds >= 60)
					{
						throw new FormatException(); // 60 seconds out of range, must be a value between 0 and 60.
					}
					t.Frames = (Int16)(fractionalSeconds % modulus);
					break;
			}

			time = t;
			if (frameRateSpecified)
			{
				TimeToFrames();
			}
			else
			{
				this.frameRateSpecified = false;
			}
		}
		public void FromString(string value)
		{
			FromString(value, true);
		}
		/// <summary>
		/// A rate of 1000 prints milliseconds with the current culture's decimal separator, no rate
		/// prints 'hh:mm:ss:ff', and any other rate adds '@' and the rate; ';' before the frames
		/// marks drop frame. Days are not written.
		/// </summary>
		public override string ToString()
		{
			string str;
			if (FrameRate == 1000)
			{
				str = string.Format("{0:d2}:{1:d2}:{2:d2}{3}{4:d3}", time.Hours, time.Minutes, time.Seconds, NumberFormatInfo.CurrentInfo.NumberDecimalSeparator, time.Frames);
			}
			else if (FrameRateSpecified != true)
			{
				str = string.Format("{0:d2}:{1:d2}:{2:d2}{3}{4:d2}", time.Hours, time.Minutes, time.Seconds, drop == true ? ';' : ':', time.Frames);
			}
			else
			{
				str = string.Format("{0:d2}:{1:d2}:{2:d2}{3}{4:d2}@{5:##.###}", time.Hours, time.Minutes, time.Seconds, drop == true ? ';' : ':', time.Frames, FrameRate);
			}
			return str;
		}
		/// <summary>
		/// The part before the first separator is the hours pattern, the part before the second is
		/// the minutes pattern, an optional '@' tail is the rate pattern, and the rest formats the
		/// seconds. A ';' becomes ';' or ':' by the drop flag. With '.', seconds and frames print
		/// as one decimal, so "00:00:00.000" shows 3 s and 12 frames at 25 as 03.480.
		/// </summary>
		public string ToString(string format)
		{
			char[] seps = new char[] { ':', ';', '.', '-' };

			// Parse the formatting
			int pos = format.IndexOfAny(seps);
			if (pos < 0)
			{
				throw new FormatException();
			}
			char sep = format[pos];
			string str = time.Hours.ToString(format.Substring(0, pos));
			format = format.Substring(pos + 1);

			if (sep == ';')
			{ str += this.drop == true ? ';' : ':'; }
			else
			{ str += char.ToString(sep); }

			pos = format.IndexOfAny(seps);
			if (pos < 0)
			{
				throw new FormatException();
			}
			sep = format[pos];
			str += time.Minutes.ToString(format.Substring(0, pos));

			format = format.Substring(pos + 1);

			if (sep == ';')
			{ str += this.drop == true ? ';' : ':'; }
			else
			{ str += char.ToString(sep); }


			string frameRate = string.Empty;
			pos = format.IndexOf('@');
			if (pos > 0)
			{
				double rate = Math.Round(scale / (double)duration, 3);
				frameRate = "@" + rate.ToString(format.Substring(pos + 1));
				format = format.Substring(0, pos);
			}

			pos = format.IndexOfAny(seps);
			sep = '\0';
			if (pos >= 0)
			{
				sep = format[pos];
			}

			if (sep == ';')
			{ sep = this.drop == true ? ';' : ':'; }

			switch (sep)
			{
				case '\0':
					str += time.Seconds.ToString(format);
					break;
				case '.':
					double d = time.Seconds + time.Frames / (double)modulus;
					str += d.ToString(format, CultureInfo.InvariantCulture.NumberFormat);
					break;
				default:
					str += time.Seconds.ToString(format.Substring(0, pos));
					str += char.ToString(sep);
					format = format.Substring(pos + 1);
					str += time.Frames.ToString(format);
					break;
			}
			str += frameRate;
			return str;
		}
		/// <summary>
		/// Frames become milliseconds by integer division, e.g. 12 frames at 25 give 480 ms; the
		/// date is day 1 of year 1 and days are dropped.
		/// </summary>
		public DateTime ToDateTime()
		{
			int milliseconds = ((int)time.Frames * 1000) / modulus;

			return new DateTime(1, 1, 1, time.Hours, time.Minutes, time.Seconds, milliseconds, DateTimeKind.Utc);
		}
		public TimeSpan ToTimeSpan()
		{
			return new TimeSpan((long)((TotalFrames / FrameRate) * 10000000.0));
		}

		public TimeCodeTime ToTimeCodeTime()
		{
			return this.time;
		}
		public override bool Equals(object obj)
		{
			if (obj is TimeCode tc)
			{
				return tc == this;
			}
			return base.Equals(obj);
		}
		public override int GetHashCode()
		{
			unchecked
			{
				int h = frames;
				h = h * 31 + days;
				h = h * 31 + scale.GetHashCode();
				h = h * 31 + duration.GetHashCode();
				h = h * 31 + (drop ? 1 : 0);
				return h;
			}
		}
		#region IComparable<TimeCode> Members
		/// <summary>
		/// Orders by days and then by the difference of the frame counts, with no regard to rate.
		/// </summary>
		public int CompareTo(TimeCode other)
		{
			if (days != other.days)
			{
				return days.CompareTo(other.days);
			}
			return (frames - other.frames);
		}
		#endregion
		#region IComparable Members
		public int CompareTo(object obj)
		{
			if (obj is TimeCode tc)
			{
				if (days != tc.days)
				{
					return days.CompareTo(tc.days);
				}
				return (frames - tc.frames);
			}
			throw new ArgumentException("The supplied object is not a TimeCode.");
		}
		#endregion
		/// <summary>
		/// time holds the displayed fields, frames the count within the current day, days the whole
		/// days carried over, and midnight the frames per day for the current modulus and drop
		/// flag.
		/// </summary>
		TimeCodeTime time;
		long scale;
		long duration;
		int modulus;
		bool drop;
		int midnight;
		int frames;
		int days;
	}
	/// <summary>
	/// Converts only between string and TimeCode, through Parse and ToString; any other type gives
	/// false or null.
	/// </summary>
	public class TimeCodeConverter : TypeConverter
	{
		#region TypeConverter Members
		public TimeCodeConverter()
		{
		}
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type type)
		{
			if (type.Equals(typeof(string)))
			{
				return true;
			}
			return false;
		}
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is string s)
			{
				return TimeCode.Parse(s);
			}
			return null;
		}
		public override bool CanConvertTo(ITypeDescriptorContext context, Type type)
		{
			if (type.Equals(typeof(string)))
			{
				return true;
			}
			return false;
		}
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type type)
		{
			if (!type.Equals(typeof(string)))
			{
				return null;
			}
			TimeCode tc = value as TimeCode;
			if (tc == (object)null)
			{
				return null;
			}
			return tc.ToString();
		}
		public override bool GetCreateInstanceSupported(ITypeDescriptorContext context)
		{
			return false;
		}
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return false;
		}
		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			return false;
		}
		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			return null;
		}
		public override bool GetPropertiesSupported(ITypeDescriptorContext context)
		{
			return false;
		}
		public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
		{
			return null;
		}
		#endregion
	}
}
