using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;

namespace Obratia.Soa.Media
{
	/// <summary>
	/// Represents a broadcasting timecode.
	/// </summary>
	/// <remarks>
	/// Broadcasting timecodes must have the framerates:
	/// 23.976p (pulldown), 23.976p (pulldown dropframe) 
	/// 24p, 24p (dropframe), 24p (pulldown), 24p (pulldown dropframe), 
	/// 25p, 25p (pulldown) 25p (pulldown dropframe), 
	/// 29.97i, 29.97i (dropframe), 29.97p , 29.97p (dropframe), 
	/// 30p, 30p (dropframe) 30p (pulldown) 30p (pulldown dropframe), 
	/// 50i, 50p, 50p (pulldown), 50p (pulldown dropframe)
	/// 59.94i, 59.94i (dropframe), 59.94p , 59.94p (dropframe), 
	/// 60p, 60p (dropframe) 60p (pulldown) 60p (pulldown dropframe)
	/// 
	/// Whilst there is no fractional refresh rate for 60p, RDD2, (Resolution Division Decision 2) mandates 60i should have 60000/1001.
	/// Though SMPTE mandates that 60i has no fractional framerate, there is no reason to have timecodes more accurate than the divisiion between rd1/rd2
	/// 
	/// This class doesn't support non integral framerates, where the Fraction is a greater than 1.  For this reason 30000/1001, 60000/1001 and 24000/1001 are not supported.
	/// </remarks>
	[TypeConverter(typeof(TimeCodeConverter))]
	public class TimeCode : IComparable<TimeCode>, IComparable
	{
		/// <summary>
		/// PAL Timecode
		/// </summary>
		public static readonly TimeCode Pal = new TimeCode(25, false);

		/// <summary>
		/// NTSC Non DropFrame Timecode
		/// </summary>
		public static readonly TimeCode NtscNonDropFrame = new TimeCode(29.97, false);

		/// <summary>
		/// NTSC DropFrame Timecode
		/// </summary>
		public static readonly TimeCode NtscDropFrame = new TimeCode(29.97, true);

		/// <summary>
		/// Long format.
		/// </summary>
		public static string LongTimeFormat = "00:00:00.000@##.###";
		/// <summary>
		/// Short timecode format.
		/// </summary>
		public static string ShortTimeCodeFormat = "00:00:00:00";
		/// <summary>
		/// Short timecode format for drop frame timecode.
		/// </summary>
		public static string ShortTimeCodeFormatDrop = "00:00:00;00";
		/// <summary>
		/// Long timecode format.
		/// </summary>
		public static string LongTimeCodeFormat = "00:00:00:00@##.###";
		/// <summary>
		/// Time format.
		/// 
		/// </summary>
		public static string FracSecondsTimeCodeFormat = "00:00:00.000";
		/// <summary>
		/// Time format.
		/// </summary>
		public const string ShortTimeFormat = "00:00:00.000";
		/// <summary>
		/// Time in hh:mm:ss format.
		/// </summary>
		public const string HoursMinutesSecondsFormat = "00:00:00";

		private long scale;
		private long duration;
		private int modulus;
		private bool drop;
		private int midnight;
		private int frames;
		private TimeCodeTime time;
		private int days;

		#region Operators

		/// <summary>
		/// Equality operator
		/// </summary>
		/// <param name="a">a</param>
		/// <param name="b">b</param>
		/// <returns>true if a equals b</returns>
		public static bool operator==(TimeCode a, TimeCode b)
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
			if (a.days != b.days)
			{
				return false;
			}
			return a.frames == b.frames;
		}

		/// <summary>
		/// Inequality operator
		/// </summary>
		/// <param name="a">a</param>
		/// <param name="b">b</param>
		/// <returns>true if a does not equal b</returns>
		public static bool operator!=(TimeCode a, TimeCode b)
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
			if (a.days != b.days)
			{
				return true;
			}
			return !(a.frames == b.frames);
		}

		/// <summary>
		/// Greater than operator.
		/// </summary>
		/// <param name="a">TimeCode a</param>
		/// <param name="b">TimeCode b</param>
		/// <returns>true if a > b</returns>
		public static bool operator>(TimeCode a, TimeCode b)
		{
			if (a.days != b.days)
			{
				return a.days > b.days;
			}
			return a.frames > b.frames;
		}

		/// <summary>
		/// Greater than operator.
		/// </summary>
		/// <param name="a">TimeCode a</param>
		/// <param name="b">Int b</param>
		/// <returns>true if a > b</returns>
		public static bool operator>(TimeCode a, int b)
		{
			return a.frames > b;
		}
		/// <summary>
		/// Less than operator.
		/// </summary>
		/// <param name="a">TimeCode a</param>
		/// <param name="b">TimeCode b</param>
		/// <returns>true if a is less than b</returns>
		public static bool operator<(TimeCode a, TimeCode b)
		{
			if (a.days != b.days)
			{
				return a.days < b.days;
			}
			return a.frames < b.frames;
		}
		/// <summary>
		/// Less than operator.
		/// </summary>
		/// <param name="a">TimeCode a</param>
		/// <param name="b">Int b</param>
		/// <returns>true if a is less than b</returns>
		public static bool operator<(TimeCode a, int b)
		{
			return a.frames < b;
		}
		/// <summary>
		/// Greater than or equal operator.
		/// </summary>
		/// <param name="a">TimeCode a</param>
		/// <param name="b">TimeCode b</param>
		/// <returns>true if a is greater than or equal to b</returns>
		public static bool operator>=(TimeCode a, TimeCode b)
		{
			if (a.days != b.days)
			{
				return a.days >= b.days;
			}
			return a.frames >= b.frames;
		}
		/// <summary>
		/// Greater than or equal operator.
		/// </summary>
		/// <param name="a">TimeCode a</param>
		/// <param name="b">Int b</param>
		/// <returns>true if a is greater than or equal to b</returns>
		public static bool operator>=(TimeCode a, int b)
		{
			return a.frames >= b;
		}
		/// <summary>
		/// Less than or equal operator.
		/// </summary>
		/// <param name="a">TimeCode a</param>
		/// <param name="b">TimeCode b</param>
		/// <returns>true if a is less than or equal to b</returns>
		public static bool operator<=(TimeCode a, TimeCode b)
		{
			if (a.days != b.days)
			{
				return a.days <= b.days;
			}
			return a.frames <= b.frames;
		}
		/// <summary>
		/// Less than or equal operator.
		/// </summary>
		/// <param name="a">TimeCode a</param>
		/// <param name="b">Int b</param>
		/// <returns>true if a is less than or equal to b</returns>
		public static bool operator<=(TimeCode a, int b)
		{
			return a.frames <= b;
		}
		/// <summary>
		/// Add operator.
		/// </summary>
		/// <param name="a">TimeCode a</param>
		/// <param name="b">TimeCode b</param>
		/// <returns>Result of addition</returns>
		public static TimeCode operator+(TimeCode a, TimeCode b)
		{
			return new TimeCode(a.scale, a.duration, a.modulus, a.drop)
			{
				days = a.days + b.days,
				TotalFrames = a.frames + b.frames
			};
		}
		/// <summary>
		/// Add a number of frames operator.
		/// </summary>
		/// <param name="a">TimeCode a</param>
		/// <param name="b">Int b</param>
		/// <returns>Result of addition</returns>
		public static TimeCode operator+(TimeCode a, int b)
		{
			return new TimeCode(a.scale, a.duration, a.modulus, a.drop)
			{
				days = a.days, TotalFrames = a.frames + b
			};
		}
		/// <summary>
		/// Subtraction operator.
		/// </summary>
		/// <param name="a">TimeCode a</param>
		/// <param name="b">TimeCode b</param>
		/// <returns>Result of subtraction</returns>
		public static TimeCode operator-(TimeCode a, TimeCode b)
		{
			return new TimeCode(a.scale, a.duration, a.modulus, a.drop)
			{
				days = a.days - b.days,
				TotalFrames = a.frames - b.frames
			};
		}
		/// <summary>
		/// Subtraction operator.
		/// </summary>
		/// <param name="a">TimeCode a</param>
		/// <param name="b">Integer b</param>
		/// <returns>Result of subtraction</returns>
		public static TimeCode operator-(TimeCode a, int b)
		{
			return new TimeCode(a.scale, a.duration, a.modulus, a.drop)
			{
				days = a.days, TotalFrames = a.frames - b
			};
		}

		#endregion

		#region Factory methods

		/// <summary>
		/// Create a TimeCode from a decimal (BCD) time.
		/// </summary>
		/// <param name="time">Decimal time.</param>
		/// <param name="rate">Framerate.</param>
		/// <param name="drop">True to use dropframe timecode.</param>
		/// <returns>TimeCode</returns>
		public static TimeCode FromDecimal(TimeCodeTime time, double rate, bool drop)
		{
			TimeCode tc = new TimeCode(rate, drop);
			tc.FromDecimal(time);
			return tc;
		}

		/// <summary>
		/// Create a TimeCode from a decimal (BCD) time.
		/// </summary>
		/// <param name="time">Decimal time.</param>
		/// <param name="scale">Rate scale.</param>
		/// <param name="duration">Rate duration.</param>
		/// <param name="modulus">Number of frames per second.</param>
		/// <param name="drop">Drop frame or not.</param>
		/// <returns>TimeCode</returns>
		public static TimeCode FromDecimal(TimeCodeTime time, long scale, long duration, int modulus, bool drop)
		{
			TimeCode tc = new TimeCode(scale, duration, modulus, drop);
			tc.FromDecimal(time);
			return tc;
		}

		/// <summary>
		/// Create a TimeCode from a TimeCodeTime.
		/// </summary>
		/// <param name="time">Time.</param>
		/// <param name="rate">Framerate.</param>
		/// <param name="drop">True to use dropframe timecode.</param>
		/// <returns>TimeCode</returns>
		public static TimeCode FromTime(TimeCodeTime time, double rate, bool drop)
		{
			TimeCode tc = new TimeCode(rate, drop);
			tc.FromTime(time);
			return tc;
		}

		/// <summary>
		/// Create a TimeCode from the time of day of a DateTime.
		/// </summary>
		/// <param name="time">DateTime.</param>
		/// <param name="rate">Framerate.</param>
		/// <param name="drop">True to use dropframe timecode.</param>
		/// <returns>TimeCode</returns>
		public static TimeCode FromDateTime(DateTime time, double rate, bool drop)
		{
			TimeCode tc = new TimeCode(rate, drop);
			tc.FromTime(new TimeCodeTime()
			{
				Hours = (byte)time.Hour,
				Minutes = (byte)time.Minute,
				Seconds = (byte)time.Second
			});
			return tc;
		}

		/// <summary>
		/// Create a TimeCode from a TimeSpan.
		/// </summary>
		/// <param name="time">TimeSpan.</param>
		/// <param name="rate">Framerate.</param>
		/// <param name="drop">True to use dropframe timecode.</param>
		/// <returns>TimeCode</returns>
		public static TimeCode FromTimeSpan(TimeSpan time, double rate, bool drop)
		{
			TimeCode tc = new TimeCode(rate, drop);
			double exactFrames = time.TotalSeconds * rate;
			double roundedFrames = Math.Floor(exactFrames);
			if (exactFrames - roundedFrames > 0.5)
			{
				roundedFrames++;
			}
			tc.TotalFrames = (int)roundedFrames;
			return tc;
		}

		/// <summary>
		/// Convert a TimeCode to another framerate.
		/// </summary>
		/// <param name="source">Source TimeCode.</param>
		/// <param name="rate">Target framerate.</param>
		/// <param name="dropframe">True to use dropframe timecode.</param>
		/// <returns>TimeCode</returns>
		public static TimeCode ConvertToBase(TimeCode source, double rate, bool dropframe)
		{
			long ticks = (long)(((double)source.TotalFrames / (double)source.Modulus) * 10000000);
			TimeSpan span = new TimeSpan(ticks);
			TimeCode tc = new TimeCode(rate, dropframe);
			double exactFrames = span.TotalSeconds * tc.modulus;
			double roundedFrames = Math.Floor(exactFrames);
			if (exactFrames - roundedFrames > 0.5)
			{
				roundedFrames++;
			}
			tc.TotalFrames = (int)roundedFrames;
			return tc;
		}

		/// <summary>
		/// Create a TimeCode from a TimeCodeTime.
		/// </summary>
		/// <param name="time">Time.</param>
		/// <param name="scale">Rate scale.</param>
		/// <param name="duration">Rate duration.</param>
		/// <param name="modulus">Number of frames per second.</param>
		/// <param name="drop">Drop frame or not.</param>
		/// <returns>TimeCode</returns>
		public static TimeCode FromTime(TimeCodeTime time, long scale, long duration, int modulus, bool drop)
		{
			TimeCode tc = new TimeCode(scale, duration, modulus, drop);
			tc.FromTime(time);
			return tc;
		}

		/// <summary>
		/// Parse a timecode string of the form 'hh:mm:ss[:|;]ff@rr[.rrr]', 'hh:mm:ss.ddd' or 'hh:mm:ss[:|;]ff'.
		/// </summary>
		/// <param name="value">Timecode string.</param>
		/// <returns>TimeCode</returns>
		public static TimeCode Parse(string value)
		{
			System.Globalization.CultureInfo info = new System.Globalization.CultureInfo(1033, false);
			int i = value.IndexOf('@');
			if (i < 0)
			{
				i = value.IndexOf('.');
				if (i < 0)
				{
					i = value.IndexOf(',');
				}
				if (i > 0)
				{
					return Parse(value, 1000L, 1L, 1000);
				}
				if (value.Length == 11)
				{
					TimeCode tc = new TimeCode(value[8] == ';');
					tc.FromString(value, false);
					return tc;
				}
				throw new System.FormatException(String.Format("Value: \"{0}\" is not valid. Value must be in the format 'hh:mm:ss[:|;]ff@rr[.rrr]' or 'hh:mm:ss.ddd'", value));
			}
			double rate = System.Double.Parse(value.Substring(i + 1).Replace(',', '.'), info.NumberFormat);
			return Parse(value.Substring(0, i), rate);
		}

		/// <summary>
		/// Parse a timecode string with the given framerate.
		/// </summary>
		/// <param name="value">Timecode string.</param>
		/// <param name="rate">Framerate.</param>
		/// <returns>TimeCode</returns>
		public static TimeCode Parse(string value, double rate)
		{
			if (value.Length < 11)
			{
				throw new System.FormatException("TimeCode.Parse: timecode string must be in the form: 'hh:mm:ss[:|;]ff' or hh:mm:ss.mmm");
			}
			TimeCode tc = new TimeCode(rate, value[8] == ';');
			tc.FromString(value);
			return tc;
		}

		/// <summary>
		/// Parse a timecode string with the given rational framerate.
		/// </summary>
		/// <param name="value">Timecode string.</param>
		/// <param name="scale">Rate scale.</param>
		/// <param name="duration">Rate duration.</param>
		/// <param name="modulus">Number of frames per second.</param>
		/// <returns>TimeCode</returns>
		public static TimeCode Parse(string value, long scale, long duration, int modulus)
		{
			if (value == null)
			{
				return new TimeCode(scale, duration, modulus, !(scale / duration == modulus));
			}
			TimeCode tc = new TimeCode(scale, duration, modulus, value[8] == ';');
			tc.FromString(value);
			return tc;
		}

		#endregion

		private bool frameRateSpecified = true;

		#region Constructors

		/// <summary>
		/// Construct with Rate and drop frame.
		/// </summary>
		/// <param name="rate">Framerate.</param>
		/// <param name="drop">True to use dropframe timecode.</param>
		public TimeCode(double rate, bool drop)
		{
			double lrate = rate;
			duration = 1;
			for (int i = 0; i < 3; i++)
			{
				if (Math.Ceiling(lrate) == Math.Floor(lrate))
				{
					break;
				}
				lrate *= 10;
				duration *= 10;
			}
			scale = (long)lrate;
			modulus = (int)Math.Ceiling((double)scale / (double)duration);
			this.drop = drop;

			if (this.drop && modulus != 30 && modulus != 60)
			{
				throw new ArgumentException("Drop frame is only applicable for p30, i60 and p60 systems.");
			}

			ComputeMidnight();
		}

		private void ComputeMidnight()
		{
			midnight = Modulus * 60 * 60 * 24;
			if (drop)
			{
				midnight -= (2592 * (modulus / 30));
			}
		}

		/// <summary>
		/// Construct with Rate and drop frame.
		/// </summary>
		/// <param name="scale">Rate scale, number to divide by duration to equal frame rate</param>
		/// <param name="duration">Rate duration, number to divide by rate scale to equal framerate</param>
		/// <param name="modulus">Number of frames per second, effectively the Frame Time maximum.</param>
		/// <param name="drop">Drop frame or not.</param>
		public TimeCode(long scale, long duration, int modulus, bool drop)
		{
			this.scale = scale;
			this.duration = duration;
			this.modulus = modulus;
			this.drop = drop;

			if (this.drop && this.modulus != 30 && this.modulus != 60)
			{
				throw new ArgumentException("Drop frame is only applicable for p30, i60 and p60 systems.");
			}

			ComputeMidnight();
		}

		/// <summary>
		/// Construct with specified drop frame value.
		/// </summary>
		/// <param name="drop">Drop frame or not.</param>
		public TimeCode(bool drop)
		{
			scale = 1;
			duration = 1;
			modulus = 1;
			this.drop = drop;

			frameRateSpecified = false;

			midnight = 1;
		}

		/// <summary>
		/// Check if the framerate is specified
		/// </summary>
		public bool FrameRateSpecified
		{
			get
			{
				return frameRateSpecified;
			}
		}

		/// <summary>
		/// Make a copy of the TimeCode
		/// </summary>
		/// <returns>Copied TimeCode</returns>
		public TimeCode Clone()
		{
			return TimeCode.Parse(ToString());
		}

		/// <summary>
		/// The rational number scale, which, when paired with the Duration, 
		/// equals the Frame Rate.
		/// </summary>
		public long TimeScale
		{
			get
			{
				return scale;
			}
			set
			{
				scale = value;
			}
		}
		/// <summary>
		/// The duration value (denominator) of a rational Frame Rate.
		/// </summary>
		public long FrameDuration
		{
			get
			{
				return duration;
			}
			set
			{
				duration = value;
			}
		}
		/// <summary>
		/// The framerate.
		/// </summary>
		public double FrameRate
		{
			get
			{
				return Math.Round(((double)scale / (double)duration), 3);
			}
		}
		/// <summary>
		/// Number of frames per second, effectively the Frame Time maximum.
		/// </summary>
		public int Modulus
		{
			get
			{
				return modulus;
			}
			set
			{
				modulus = value;
				TimeToFrames();
			}
		}
		/// <summary>
		/// True if dropframe timecode.
		/// </summary>
		public bool DropFrame
		{
			get
			{
				return drop;
			}
			set
			{
				drop = value;
				TimeToFrames();
			}
		}
		/// <summary>
		/// The number of frames.
		/// </summary>
		public short Frames
		{
			get
			{
				return time.Frames;
			}
		}

		/// <summary>
		/// The number of seconds.
		/// </summary>
		public byte Seconds
		{
			get
			{
				return time.Seconds;
			}
		}
		/// <summary>
		/// The number of minutes.
		/// </summary>
		public byte Minutes
		{
			get
			{
				return time.Minutes;
			}
		}
		/// <summary>
		/// The number of hours.
		/// </summary>
		public byte Hours
		{
			get
			{
				return time.Hours;
			}
		}
		/// <summary>
		/// The number of days.
		/// </summary>
		public int Days
		{
			get
			{
				return days;
			}
		}

		/// <summary>
		/// The total number of frames from 0 seconds to the timecode.
		/// </summary>
		[XmlIgnore]
		public int TotalFrames
		{
			get
			{
				return frames;
			}
			set
			{
				frames = value;
				FramesToTime();
			}
		}
		/// <summary>
		/// The number of frames in a 24h period of this framerate.
		/// </summary>
		public int Midnight
		{
			get
			{
				return midnight;
			}
		}

		/// <summary>
		/// The Total time in seconds.
		/// </summary>
		/// <returns></returns>
		public double TotalSeconds()
		{
			return (double)TotalFrames * FrameDuration / (double)TimeScale;
		}

		/// <summary>
		/// Compute the timecode time from the frame count.
		/// </summary>
		private void FramesToTime()
		{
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

			int tmpframes = frames;

			// Compute 'drop frame' time from frame count.
			if (drop)
			{
				int dropCount = (modulus / 30) * 2,
					minutes = 0,
					oldMinutes = 0;

				do
				{
					oldMinutes = minutes;
					minutes = (tmpframes / (modulus * 60)) - (tmpframes / (modulus * 600));
					tmpframes += (minutes - oldMinutes) * dropCount;

				} while (minutes > oldMinutes);
			}

			if(modulus == 0)
				return;

			time.Hours = (byte)(tmpframes / (3600 * modulus));
			tmpframes = tmpframes % (3600 * modulus);
			time.Minutes = (byte)(tmpframes / (60 * modulus));
			tmpframes = tmpframes % (60 * modulus);
			time.Seconds = (byte)(tmpframes / modulus);
			time.Frames = (short)(tmpframes % modulus);
		}

		/// <summary>
		/// Compute the frame count from the timecode time.
		/// </summary>
		private void TimeToFrames()
		{
			ComputeMidnight();

			frames = time.Hours * 60 + time.Minutes;
			frames = frames * 60 + time.Seconds;
			frames = frames * modulus + time.Frames;

			// adjustments for drop frame timecode
			if (drop)
			{
				int dropCount = (modulus / 30) * 2;

				for(int i=0; i<dropCount; i++)
				{
					if (frames % (modulus * 60) == i )
					{
						if (frames % (modulus * 600) != i )
						{
							frames += (dropCount - i);
							break;
						}
					}
				}

				frames -= time.Hours * 54 * dropCount;
				frames -= (time.Minutes / 10) * 9 * dropCount;
				frames -= (time.Minutes % 10) * dropCount;
			}

			if (frames >= midnight)
			{
				frames -= midnight;
			}
			if (frames < 0)
			{
				frames += midnight;
			}
		}

		/// <summary>
		/// Set the hours, minutes, seconds and frames.
		/// </summary>
		/// <param name="time">TimeCodeTime</param>
		public void FromTime(TimeCodeTime time)
		{
			this.time = time;
			TimeToFrames();
			FramesToTime();
		}

		/// <summary>
		/// Helper function.
		/// </summary>
		/// <param name="value">value</param>
		/// <returns>value</returns>
		public static byte BinaryToDecimal(byte value)
		{
			return (byte)((((int)value / 10) << 4) | ((int)value % 10));
		}
		/// <summary>
		/// Helper function.
		/// </summary>
		/// <param name="value">value</param>
		/// <returns>value</returns>
		public static short BinaryToDecimal(short value)
		{
			return (short)((((int)value / 10) << 4) | ((int)value % 10));
		}
		/// <summary>
		/// Helper function.
		/// </summary>
		/// <param name="value">value</param>
		/// <returns>value</returns>
		public static byte DecimalToBinary(byte value)
		{
			return (byte)((int)(value >> 4) * 10 + ((int)value % 16));
		}
		/// <summary>
		/// Helper function.
		/// </summary>
		/// <param name="value">value</param>
		/// <returns>value</returns>
		public static short DecimalToBinary(short value)
		{
			return (short)((int)(value >> 4) * 10 + ((int)value % 16));
		}
		/// <summary>
		/// Set from a decimal timecode.
		/// </summary>
		/// <param name="time">Decimal timecode.</param>
		private void FromDecimal(TimeCodeTime time)
		{
			this.time.Hours = DecimalToBinary(time.Hours);
			if (this.time.Hours >= 24)
			{
				while (this.time.Hours >= 24)
				{
					days++;
					this.time.Hours -= 24;
				}
			}
			this.time.Minutes = DecimalToBinary(time.Minutes);
			if (this.time.Minutes >= 60)
			{
				throw new System.FormatException();
			}
			this.time.Seconds = DecimalToBinary(time.Seconds);
			if (this.time.Seconds >= 60)
			{
				throw new System.FormatException();
			}
			this.time.Frames = DecimalToBinary(time.Frames);
			if (this.time.Frames >= modulus)
			{
				throw new System.FormatException();
			}
			TimeToFrames();
		}
		/// <summary>
		/// Adds the given number of seconds to the TimeCode value
		/// </summary>
		/// <param name="seconds">Seconds to add</param>
		public void AddSeconds(double seconds)
		{
			int secondsFrames = (int)(System.Math.Round(seconds * modulus));
			if (drop)
			{
				//Correct for adding of dropped frames...argh.
				int dropCount = (modulus / 30) * 2;
				int minutes = ((int)seconds / 60) % 60;
				int hours = ((int)seconds / 3600);
				secondsFrames -= (hours * 54 * dropCount);
				secondsFrames -= ((minutes / 10) * 9 * dropCount);
				secondsFrames -= ((minutes % 10) * dropCount);
			}
			frames = frames + secondsFrames;
			FramesToTime();
		}

		/// <summary>
		/// Calculates the total number of date in seconds that this timecode represents
		/// </summary>
		/// <returns></returns>
		public double FromTimeToSeconds()
		{
			return ToTimeSpan().TotalSeconds;
		}

		/// <summary>
		/// Parses the string and sets the timecode value.
		/// </summary>
		/// <param name="value">Value to use to set the TimeCode</param>
		/// <param name="frameRateSpecified">Indicates that the framerate was specified. If specified, the string will be validated against drop/modulus value.</param>
		private void FromString(string value, bool frameRateSpecified)
		{
			TimeCodeTime lTime = new TimeCodeTime();

			// These will pass regardless of string length. 
			if (value[2] != ':' && value[2] != ';')
			{
				throw new System.FormatException("Timecode not of the format: 'hh[:|;]mm[:|;][ss[:|;]ff|.sss]'");
			}
			lTime.Hours = byte.Parse(value.Substring(0, 2));
			if (lTime.Hours >= 24)
			{
				while (lTime.Hours >= 24)
				{
					days++;
					lTime.Hours -= 24;
				}
			}
			if (value[5] != ':' && value[5] != ';')
			{
				throw new System.FormatException("Timecode not of the format: 'hh[:|;]mm[:|;][ss[:|;]ff|.sss]'");
			}
			lTime.Minutes = byte.Parse(value.Substring(3, 2));
			if (lTime.Minutes >= 60)
			{
				throw new System.FormatException("Timecode minutes value out of range, must be between 0 and 60.");
			}

			// Switch on the seconds portion of a timecode string. Assumptions made are that we are using one of these formats:
			// HH:MM:SS -- seconds only.
			// HH:MM:SS:FF or HH:MM:SS;FF -- Accurate timecode depending on timecode rate use.
			// HH:MM:SS.mmm for mmm being a millisecond
			char switchFlag = value.Length > 8 ? value[8] : '\0';
			switch (switchFlag)
			{
				// If the switch character is null char, then the timecode is probably just HH:MM:SS
				case '\0':
					lTime.Seconds = byte.Parse(value.Substring(6, 2));
					if (lTime.Seconds >= 60)
					{
						throw new System.FormatException("Timecode seconds value out of range, must be between 0 and 60.");
					}
					break;

				// If the switch character is a ':' can expect the timecode to be HH:MM:SS:FF
				// If the switch character is a ';' we use dropframe timecode.
				case ':':
				case ';':
					lTime.Seconds = byte.Parse(value.Substring(6, 2));
					if (lTime.Seconds >= 60)
					{
						throw new System.FormatException("Timecode seconds value out of range, must be between 0 and 60.");
					}
					lTime.Frames = byte.Parse(value.Substring(9, 2));
					if (frameRateSpecified && lTime.Frames >= this.modulus)
					{
						throw new System.FormatException("Timecode frame value out of range for specified framerate.");
					}

					break;

				// If the switch string is a '.' or ',' we have a timecode of HH:MM:SS.mmm
				case '.':
				case ',':
					System.Globalization.CultureInfo info = new System.Globalization.CultureInfo(1033, false);
					int u = (int)(System.Double.Parse(value.Substring(6).Replace(',', '.'), info.NumberFormat) * this.modulus);
					lTime.Seconds = (byte)(u / this.modulus);
					if (lTime.Seconds >= 60)
					{
						throw new System.FormatException();
					}
					lTime.Frames = (short)(u % this.modulus);
					break;
				default:
					throw new FormatException("Unrecognized timecode format.");
			}

			this.time = lTime;
			if (frameRateSpecified)
			{
				TimeToFrames();
			}
			else
			{
				this.frameRateSpecified = false;
			}
		}

		/// <summary>
		/// Parses the string and sets the timecode value.
		/// </summary>
		/// <param name="value">Value to use to set the TimeCode</param>
		public void FromString(string value)
		{
			FromString(value, true);
		}

		/// <summary>
		/// Convert to formatted string.
		/// </summary>
		/// <returns>Formatted string.</returns>
		public override string ToString()
		{
			string retStr = null;

			object[] formatParams = null;
			if (FrameRate == 1000)
			{
				formatParams = new object[] { time.Hours, time.Minutes, time.Seconds, NumberFormatInfo.CurrentInfo.NumberDecimalSeparator, time.Frames };
				retStr = System.String.Format("{0:d2}:{1:d2}:{2:d2}{3}{4:d3}", formatParams);
			}
			else if (!FrameRateSpecified)
			{
				formatParams = new object[] { time.Hours, time.Minutes, time.Seconds, drop ? ';' : ':', time.Frames };
				retStr = String.Format("{0:d2}:{1:d2}:{2:d2}{3}{4:d2}", formatParams);
			}
			else
			{
				formatParams = new object[] { time.Hours, time.Minutes, time.Seconds, drop ? ';' : ':', time.Frames, FrameRate };
				retStr = System.String.Format("{0:d2}:{1:d2}:{2:d2}{3}{4:d2}@{5:##.###}", formatParams);
			}

			return retStr;
		}

		/// <summary>
		/// Convert to formatted string.
		/// </summary>
		/// <returns>Formatted string.</returns>
		public String ToString(string format)
		{
			char[] colon = { ':', ';', '.', '-' };
			int i = format.IndexOfAny(colon);
			if (i < 0)
			{
				throw new System.FormatException();
			}
			char c = format[i];
			string result = time.Hours.ToString(format.Substring(0, i));
			format = format.Substring(i + 1);
			if (c == ';')
			{
				c = drop ? ';' : ':';
			}
			result += char.ToString(c);

			i = format.IndexOfAny(colon);
			if (i < 0)
			{
				throw new System.FormatException();
			}
			c = format[i];
			result += time.Minutes.ToString(format.Substring(0, i));
			format = format.Substring(i + 1);
			if (c == ';')
			{
				c = drop ? ';' : ':';
			}
			result += char.ToString(c);

			string fr = string.Empty;
			i = format.IndexOf('@');
			if (i > 0)
			{
				double r = Math.Round(((double)scale / (double)duration), 3);
				fr = "@" + r.ToString(format.Substring(i + 1));
				format = format.Substring(0, i);
			}
			i = format.IndexOfAny(colon);
			c = '\0';
			if (i >= 0)
			{
				c = format[i];
			}
			if (c == ';')
			{
				c = drop ? ';' : ':';
			}
			switch (c)
			{
				case '\0':
					result += time.Seconds.ToString(format);
					break;

				case '.':
					{
						double seconds = time.Seconds + (double)time.Frames / (double)modulus;
						result += seconds.ToString(format, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
						break;
					}
				default:
					result += time.Seconds.ToString(format.Substring(0, i));
					result += char.ToString(c);
					format = format.Substring(i + 1);
					result += time.Frames.ToString(format);
					break;
			}
			result += fr;
			return result;
		}

		/// <summary>
		/// Convert to DateTime.
		/// </summary>
		/// <returns>DateTime.</returns>
		public DateTime ToDateTime()
		{
			int milliseconds = (time.Frames * 1000) / modulus;
			//To get the timestamp to be the same as the timecode, we have work with UTC because the TimeCode 
			//is version of CoordinatedUniversal. Without the kind specified by default the timestamp is a 
			//local timestamp which has a different timezone from UTC.
			return new DateTime(1, 1, 1, time.Hours, time.Minutes, time.Seconds, milliseconds, DateTimeKind.Utc);
		}

		/// <summary>
		/// Convert to a TimeSpan.
		/// </summary>
		/// <returns></returns>
		public TimeSpan ToTimeSpan()
		{
			return new TimeSpan((long)((TotalFrames / FrameRate) * 10000000));
		}

		/// <summary>
		/// Get a TimeCodeTime from the value.
		/// </summary>
		/// <returns>TimeCodeTime</returns>
		public TimeCodeTime ToTimeCodeTime()
		{
			return time;
		}

		#endregion

		#region IComparable, ICloneable, and other interfaces.

		/// <summary>
		/// Compares this timecode to another.
		/// </summary>
		/// <param name="obj">Object to compare.</param>
		/// <returns>True if the values are equal.</returns>
		public override bool Equals(object obj)
		{
			if (obj is TimeCode)
			{
				return ((TimeCode)obj) == this;
			}
			return base.Equals(obj);
		}

		/// <summary>
		/// Gets the hashcode for this value.
		/// </summary>
		/// <returns>Hash code.</returns>
		public override int GetHashCode()
		{
			return scale.GetHashCode() ^ duration.GetHashCode() ^ drop.GetHashCode() ^ frames.GetHashCode();
		}

		#region IComparible

		/// <summary>
		/// IComparable.
		/// </summary>
		/// <param name="other">other</param>
		/// <returns>other</returns>
		public int CompareTo(TimeCode other)
		{
			if (days != other.days)
			{
				return days.CompareTo(other.days);
			}
			return TotalFrames - other.TotalFrames;
		}

		/// <summary>
		/// IComparable.
		/// </summary>
		/// <param name="obj">Value to compare.</param>
		/// <returns>The value when comparing this value to another.</returns>
		public int CompareTo(object obj)
		{
			if (obj is TimeCode)
			{
				return CompareTo((TimeCode)obj);
			}
			throw new System.ArgumentException("The supplied object is not a TimeCode.");
		}

		#endregion
		#endregion
	}
}
