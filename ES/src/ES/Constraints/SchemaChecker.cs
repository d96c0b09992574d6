/*
 * Records constraint violations in an in-memory table and serves them over HTTP as JSON. Each
 * distinct combination of table set, table, constraint and entity becomes one record. The first
 * occurrence logs an error and captures a stack trace. Repeats only move lastTime forward to the
 * current value of the public time field, which callers set.
 */
using System.Collections.Generic;
using AutoServer;

namespace ES.Constraints
{
    public class SchemaChecker 
    {
        SchemaRecorder recorder;
        Monitor monitor;

        public SchemaChecker(Monitor monitor)
        {
            this.monitor = monitor;
            recorder = new SchemaRecorder(monitor.Log);
        }

        /// <summary>
        /// Registers handlers that return the recorder's violation data and its table description
        /// as JSON.
        /// </summary>
        public void InitWWW(Server www)
        {
            www.AddHandler("/schema/check/", (ctx) => "checked");
            www.AddHandler("/schema/data/", (ctx) => recorder.tables.PackJSON());
            www.AddHandler("/schema/desc/", (ctx) => recorder.tables.PackDescJSON());
        }
    }

    public class SchemaRecorder
    {
        public class Tableset : TableSet<Tableset>
        {
            public Table<ViloationRecord> violationRecord;
        }

        public int time;
        
        public Tableset tables;
        Dictionary<ulong, ulong> idByHash;
        ulong freeID = 1;
        Common.Debug.ILogger log;

        public SchemaRecorder(Common.Debug.ILogger log)
        {
            this.log = log;
            tables = new Tableset();
            idByHash = new Dictionary<ulong, ulong>();
        }

        /// <summary>
        /// Folds each character into the running hash and then multiplies by a large odd constant.
        /// Arithmetic wraps on overflow in the default unchecked context.
        /// </summary>
        internal ulong Hash(ulong hash, string str)
        {
            string hstr = str;
            foreach (char ch in hstr)
            {
                hash += ch;
                hash *= 3074457345618258791;
            }

            return hash;
        }

        /// <summary>
        /// Seeds with the same constant, chains the three names in order, then adds the entity ID.
        /// </summary>
        internal ulong Hash(string tableset, string table, string constraint, ulong entity)
        {
            ulong hash = 3074457345618258791;
            hash = Hash(hash, tableset);
            hash = Hash(hash, table);
            hash = Hash(hash, constraint);
            hash += entity;

            return hash;
        }

        /// <summary>
        /// Uses the hash to decide between updating an existing record and creating a new one.
        /// </summary>
        public void Record(string tableset, string table, string constraint, ulong entity)
        {
            ulong hash = Hash(tableset, table, constraint, entity);
            if (idByHash.ContainsKey(hash))
            {
                // Record IDs start at 1 and are added only here in order, so ID n sits at data
                // index n - 1. For example, the first violation gets ID 1 and is stored at
                // data[0].
                int id = (int)(idByHash[hash] - 1);
                tables.violationRecord.data[id].lastTime = time;
            }
            else
            {
                // freeID starts at 1 and increases with each new violation, so IDs are never
                // reused.
                ulong id = freeID++;
                tables.violationRecord.Add(id, new ViloationRecord
                {
                    firstTime = time,
                    lastTime = time,
                    tableset = tableset,
                    table = table,
                    entity = entity,
                    constraint = constraint,
                    stacktrace = new System.Diagnostics.StackTrace().ToString(),

                });

                idByHash[hash] = id;
                log.Error(Common.Debug.LogTag.Schema, "constraint violated " + tableset + "/" + table + " " + constraint, entity);
            }
        }
    }
}
