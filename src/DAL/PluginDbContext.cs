/*
 * Opens one LiteDB database from a path and keeps it in a static field that the repositories read;
 * Dispose closes it.
 */
using LiteDB;

namespace Get.Front.SoldaFen.DAL
{
    public class PluginDbContext : System.IDisposable
    {
        public PluginDbContext(string path)
        {
            Db = new LiteDatabase(path);
        }

        public static LiteDatabase Db;
        public void Dispose()
        {
            Db?.Dispose();
        }
    }
}
