/*
 * Holds parsed GPX data and converts GPX timestamps to DateTime. Track points keep coordinates as
 * integer millionths of a degree and time as the raw string, parsed only on request.
 */
using System;
using System.Globalization;


namespace ChizroidM
{
internal class GpxContents {
	public TrkPoint[] points = new TrkPoint[0];
	public string creator = "";
	public string name = "";
	public string desc = "";

	public GpxContents(){
	}

	/// <summary>
	/// Array.Clone copies only the array, so both instances share the same TrkPoint objects; a null
	/// source array leaves the empty default.
	/// </summary>
	public GpxContents( GpxContents src ) {
		this.creator = src.creator;
		this.name = src.name;
		this.desc = src.desc;
		if( src.points != null ) {
			this.points = (TrkPoint[]) src.points.Clone();
		}
	}

	/** 2015-03-08T22:37:33Z */
	public static DateTime parseGpxTime( string time ) {
		// Blank input returns zero ticks instead of throwing; otherwise "T" becomes a space, and a
		// trailing Z makes DateTime.Parse return local time.
		if( time == null || time == "" || time.Trim() == "" ){
			return new DateTime(0);
		}
		time = time.Replace( "T", " " );
		try {
			DateTime d = DateTime.Parse(time);
			return d;
		}
		catch ( Exception e ){
			throw new GpxFileException("time=" + time, e);
		}
	}
}


internal class Waypoint {
	public String name;
	public int xe6;
	public int ye6;
	public int ele;
	public string desc = "";
	public string time = "";

}

internal class TrkPoint {
	/// <summary>
	/// xe6 is longitude and ye6 latitude; 35123456 means 35.123456.
	/// </summary>
	public int xe6;
	public int ye6;
	public int ele;
	public string time;

	public DateTime getParsedTime() {
		DateTime d = GpxContents.parseGpxTime(this.time);
		return d;
	}

	public string toDebugString() {
		return "xe6=" + this.xe6 + ",ye6=" + this.ye6 + ",ele=" + this.ele + ",time=" + this.time;
	}

	public string toXmlString() {
		// The XML is built by concatenation without escaping, and the numbers are formatted with
		// a decimal point whatever the current culture.
		return "<trkpt lat=\"" + (this.ye6 / 1000000.0).ToString(CultureInfo.InvariantCulture) + "\" lon=\"" + (this.xe6 / 1000000.0).ToString(CultureInfo.InvariantCulture)
			+ "\">\n<time>" + this.time + "</time>\n<ele>" + this.ele + "</ele>\n</trkpt>";
	}


}
}
