// Stand-in for SQLiteNetExtensions(.Async) (not served): the one-to-one relationship the app uses,
// read and written for real over sqlite-net. The relationship property derives from IgnoreAttribute
// so that sqlite-net does not map it as a column.
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions.Attributes
{
    [Flags]
    public enum CascadeOperation
    {
        None = 0,
        CascadeRead = 1 << 1,
        CascadeInsert = 1 << 2,
        CascadeDelete = 1 << 3,
        All = CascadeRead | CascadeInsert | CascadeDelete
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute : IndexedAttribute
    {
        public ForeignKeyAttribute(Type foreignType)
        {
            ForeignType = foreignType;
        }

        public Type ForeignType { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OneToOneAttribute : IgnoreAttribute
    {
        public CascadeOperation CascadeOperations { get; set; }
    }
}

namespace SQLiteNetExtensionsAsync.Extensions
{
    public static class ReadOperations
    {
        /// <summary>
        /// Reads the row by its primary key and loads each one-to-one child by its foreign key.
        /// </summary>
        public static async Task<T> GetWithChildrenAsync<T>(this SQLiteAsyncConnection conn, object pk, bool recursive = false) where T : new()
        {
            var element = await conn.GetAsync<T>(pk).ConfigureAwait(false);
            foreach (var (relationship, foreignKey) in OneToOneRelationships(typeof(T)))
            {
                var key = foreignKey.GetValue(element);
                if (key == null || Equals(key, 0))
                    continue;
                var mapping = await conn.GetMappingAsync(relationship.PropertyType).ConfigureAwait(false);
                relationship.SetValue(element, await conn.FindAsync(key, mapping).ConfigureAwait(false));
            }
            return element;
        }

        internal static (PropertyInfo, PropertyInfo)[] OneToOneRelationships(Type type)
        {
            var properties = type.GetRuntimeProperties().ToArray();
            return properties
                .Where(p => p.GetCustomAttribute<OneToOneAttribute>() != null)
                .Select(p => (p, properties.FirstOrDefault(k => k.GetCustomAttribute<ForeignKeyAttribute>()?.ForeignType == p.PropertyType)))
                .Where(pair => pair.Item2 != null)
                .ToArray();
        }
    }

    public static class WriteOperations
    {
        /// <summary>
        /// Inserts each cascade-insert one-to-one child, sets the foreign key to its new primary key,
        /// then inserts the row itself.
        /// </summary>
        public static async Task InsertWithChildrenAsync(this SQLiteAsyncConnection conn, object element, bool recursive = false)
        {
            foreach (var (relationship, foreignKey) in ReadOperations.OneToOneRelationships(element.GetType()))
            {
                var child = relationship.GetValue(element);
                if (child == null)
                    continue;
                if (relationship.GetCustomAttribute<OneToOneAttribute>().CascadeOperations.HasFlag(CascadeOperation.CascadeInsert))
                    await conn.InsertAsync(child).ConfigureAwait(false);
                var mapping = await conn.GetMappingAsync(child.GetType()).ConfigureAwait(false);
                foreignKey.SetValue(element, mapping.PK.GetValue(child));
            }
            await conn.InsertAsync(element).ConfigureAwait(false);
        }
    }
}
