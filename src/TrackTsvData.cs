/*
 * Plain holder of two text strings, both null until assigned.
 */
namespace ChizroidM
{
  class TrackTsvData
  {
    public string pointTsv;
    public string propTsv;
  }
}
