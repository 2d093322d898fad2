/*
 * Wraps LiteDB for typed storage. Each call opens a new LiteDatabase on AppDBConnectString inside
 * one shared lock and disposes it before returning. Collections are named after the CLR type name,
 * so every entity type has its own collection. The connection string must be set before the first
 * call.
 */
using LiteDB;

namespace CCVoice.Server.Tools;

public static class DbHelper
{
    /// <summary>
    /// Every method opens its database with this value, so it has to be assigned first.
    /// </summary>
    public static string AppDBConnectString = null;

    /// <summary>
    /// Serialises every database call in the process, so only one LiteDatabase instance is open at
    /// a time.
    /// </summary>
    private static object Locker = new();

    public static bool IsExistData<T>(long Id, out T Data)
    {
        // Matches the document _id, with Id passed as parameter @0 rather than pasted into the
        // text.
        return IsExistData(BsonExpression.Create($"_id=@0", Id), out Data);
    }

    public static bool IsExistData<T>(BsonExpression Where, out T Data)
    {
        // Uses the declared T, while SaveData and UpdateData use the runtime type; a derived
        // object passed as its base type goes to the derived type's collection there.
        var TableName = typeof(T).Name;
        lock (Locker)
        {
            using var DB = new LiteDatabase(AppDBConnectString);
            ILiteCollection<T> collection = DB.GetCollection<T>(TableName);
            // Two queries run: Exists first, then Find for the first match. When nothing matches,
            // Data is default and the method returns false.
            if (collection.Exists(Where))
            {
                Data = collection.Find(Where).FirstOrDefault();
            }
            else
            {
                Data = default;
            }
            return Data != null;
        }
    }

    public static void SaveData<T>(T Data)
    {
        var TableName = Data.GetType().Name;
        lock (Locker)
        {
            using var DB = new LiteDatabase(AppDBConnectString);
            ILiteCollection<T> collection = DB.GetCollection<T>(TableName);
            // Upsert inserts the document when its id is not found and replaces it otherwise.
            collection.Upsert(Data);
        }
    }

    public static int SaveDatas<T>(IList<T> Data)
    {
        var TableName = typeof(T).Name;
        lock (Locker)
        {
            using var DB = new LiteDatabase(AppDBConnectString);
            ILiteCollection<T> collection = DB.GetCollection<T>(TableName);
            // This only inserts, in batches of 100000, and returns the count inserted; unlike
            // SaveData, it does not replace existing documents.
            return collection.InsertBulk(Data, 100000);
        }
    }

    public static bool UpdateData<T>(T Data)
    {
        var TableName = Data.GetType().Name;
        lock (Locker)
        {
            using var DB = new LiteDatabase(AppDBConnectString);
            ILiteCollection<T> collection = DB.GetCollection<T>(TableName);
            // Returns false when no document with that id exists.
            return collection.Update(Data);
        }
    }

    public static int UpdateDatas<T>(IList<T> Data)
    {
        var TableName = typeof(T).Name;
        lock (Locker)
        {
            using var DB = new LiteDatabase(AppDBConnectString);
            ILiteCollection<T> collection = DB.GetCollection<T>(TableName);
            // Returns how many documents were updated; documents whose ids are not found are
            // skipped.
            return collection.Update(Data);
        }
    }

    public static bool DropTable(string Table)
    {
        lock (Locker)
        {
            using var DB = new LiteDatabase(AppDBConnectString);
            return DB.DropCollection(Table);
        }
    }

    /// <summary>
    /// 删除数据表中的一行数据
    /// </summary>
    public static bool DeleteData(string Table, BsonValue Id)
    {
        lock (Locker)
        {

            using var DB = new LiteDatabase(AppDBConnectString);
            // Uses an untyped BsonDocument collection, so the caller passes the collection name,
            // which is the entity's type name.
            ILiteCollection<BsonDocument> collection = DB.GetCollection(Table);
            return collection.Delete(Id);
        }
    }
}
