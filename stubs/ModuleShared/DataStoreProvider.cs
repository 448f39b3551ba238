// Stand-in for the host panel's SDK (ModuleShared): the records a plug-in keeps, here one JSON file a
// record type in a folder, so that they outlive one run.
using System.Collections;
using System.Text.Json;

namespace ModuleShared
{
    public interface IDataStoreProvider
    {
        void Add<T>(T record) where T : class;

        /// <summary>
        /// Saves a record that Query handed out and the caller has changed.
        /// </summary>
        void Update<T>(T record) where T : class;

        void Delete<T>(T record) where T : class;

        List<T> Query<T>(Func<T, bool> predicate) where T : class;
    }

    public class JsonDataStoreProvider(string folder) : IDataStoreProvider
    {
        private readonly Dictionary<Type, IList> _records = [];

        public void Add<T>(T record) where T : class => Change<T>(records => records.Add(record));

        public void Update<T>(T record) where T : class => Change<T>(records =>
        {
            if (!records.Contains(record))
            {
                throw new InvalidOperationException("The record is not in the store.");
            }
        });

        public void Delete<T>(T record) where T : class => Change<T>(records => records.Remove(record));

        public List<T> Query<T>(Func<T, bool> predicate) where T : class
        {
            lock (_records)
            {
                return Records<T>().Where(predicate).ToList();
            }
        }

        private string FileOf<T>() => Path.Combine(folder, typeof(T).Name + ".json");

        private List<T> Records<T>()
        {
            if (!_records.TryGetValue(typeof(T), out var records))
            {
                records = File.Exists(FileOf<T>()) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(FileOf<T>())) : [];
                _records[typeof(T)] = records ??= new List<T>();
            }
            return (List<T>)records;
        }

        private void Change<T>(Action<List<T>> change)
        {
            lock (_records)
            {
                var records = Records<T>();
                change(records);
                Directory.CreateDirectory(folder);
                File.WriteAllText(FileOf<T>(), JsonSerializer.Serialize(records));
            }
        }
    }
}
