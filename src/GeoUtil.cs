/*
 * Measures the distance between two latitude/longitude points and formats degrees as degrees,
 * minutes and tenths of seconds.
 */
using System;

namespace ChizroidM
{
internal class GeoUtil {

	/// <summary>
	/// Scales the latitude difference, and the longitude difference times the cosine of the mean
	/// latitude, by factors depending on that mean latitude, then returns the rounded Euclidean
	/// length.
	/// </summary>
	public static int CalculateDistance( double lat1, double lon1, double lat2, double lon2 ){

		double my = deg2rad((lat1 + (lat2 - lat1) / 2.0));

		double dy = deg2rad((lat1 - lat2));

		double dx = deg2rad((lon1 - lon2));

		double sq = 1 - 0.00669438 * Math.Pow(Math.Sin(my), 2);
		double Wmn = 6335439.327 / Math.Sqrt(Math.Pow(sq, 3 ));
		double Wn = 6378137.000 / Math.Sqrt(sq);

		double result = Math.Pow(Wmn * dy, 2) + Math.Pow(Wn * Math.Cos(my) * dx, 2);
		result = Math.Sqrt(result);

		return (int)Math.Round(result);
	}

	private static double deg2rad(double deg) {
		return (deg / 180 ) * Math.PI;
	}

	public static int[] doubleToDMSS( double y ){
		// Every part is truncated; 35.5 gives {35, 30, 0, 0}, and negative input gives negative
		// parts.
		int deg = (int)y;

		double tmp = ( y - deg ) * 60 * 60;
		int min = (int) ( tmp / 60 );
		tmp = tmp - ( min * 60 );

		int s = (int) ( tmp * 10 ); // 秒数表記
		int ss = s / 10;
		s = s - ( ss * 10 ); // 秒以下

		int[] ret = { deg, min, ss, s };

		return ret;
	}
	public static string formatDMSSdouble( double y ){

		// Splitting the absolute value and prefixing the sign gives -35.5 as "-35°30'00.0".
		string pm = ( y < 0 ? "-" : "" );
		double work = Math.Abs(y);
		int[] dmss = doubleToDMSS(work);

		return pm + dmss[0].ToString() + "°" + string.Format("{0:d2}'{1:d2}.{2:d}",dmss[1], dmss[2], dmss[3]);
	}
}
}
