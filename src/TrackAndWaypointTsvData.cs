/*
 * Plain holder grouping a file number, its track entries and text.
 */
using System.Collections.Generic;

namespace ChizroidM
{
  class TrackAndWaypointTsvData
  {
    public int fileNo;
    public List<TrackTsvData> trackTsvDataList = new List<TrackTsvData>();
    public string waypointTsv = "";
    public string overlayTsv = "";
  }
}
