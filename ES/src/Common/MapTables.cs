/*
 * Groups the map tables into one table set.
 */
using ES;

namespace Common
{
    public class MapTables : TableSet<MapTables>
    {
        public Table<Map> map;
        public Table<MapRequiredPlayerLevel> mapRequiredPlayerLevel;
    }
}
