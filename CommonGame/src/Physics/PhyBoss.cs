/*
 * Owns the physics backend and the description tables it loads, and exposes editor actions through
 * the monitor's web hooks. The constructor registers handlers that start or shut down the backend,
 * create new description rows at ids drawn from descEntity, and reload the tables into the
 * backend. SetBackend must supply a backend before Start can succeed. Start loads the current
 * tables only after the backend reports success.
 */
using Common.Debug;
using ES;
using AutoServer;
using ES.Constraints;

namespace Common.Game.Physics
{
    public class PhyBoss
    {
        /// <summary>
        /// SetBackend calls the factory with this boss, so the new backend can reach the monitor
        /// and tables.
        /// </summary>
        public delegate PhyBepuBackend CreateBackend(PhyBoss boss);
        public readonly Monitor monitor;
        public PhyBepuBackend backend { get; private set; }
        public PhyDescTables tables = new PhyDescTables();

        public PhyBoss(Monitor monitor)
        {
            this.monitor = monitor;

            monitor.RegisterWWW((www, editor) =>
            {
                www.AddHandler("/phy/start/", ctx => Start() ? "true" : "false");
                www.AddHandler("/phy/shutdown/", ctx => { Shutdown(); return ""; });
                // Each new_ handler parses the request as a ulong offset and adds it to
                // descEntity.Next(); for example, if Next() yields N and the request is "3", the
                // row gets id N + 3. A non-numeric request makes ulong.Parse throw.
                www.AddHandler("/phy/new_body/",     req => {
                    var x = ulong.Parse(req);
                    var id = tables.descEntity.Next() + x;
                    tables.rigidBody.ApplyEditorAdd(id);
                    monitor.Editor.SetSelected(id);
                    return id.ToString();
                });
                www.AddHandler("/phy/new_material/", req => {
                    var x = ulong.Parse(req);
                    var id = tables.descEntity.Next() + x;
                    tables.material.ApplyEditorAdd(id);
                    monitor.Editor.SetSelected(id);
                    return id.ToString();
                });
                // Shape handlers add a Shape row and the matching sphere, box or capsule row under
                // one id, and unlike body and material they do not select it in the editor.
                www.AddHandler("/phy/new_sphere/",   req => {
                    var x = ulong.Parse(req);
                    var id = tables.descEntity.Next() + x;
                    tables.shape.Add(id, new Shape());
                    tables.sphere.Add(id, new SphereShape());
                    return id.ToString();
                });
                www.AddHandler("/phy/new_box/",      req => {
                    var x = ulong.Parse(req);
                    var id = tables.descEntity.Next() + x;
                    tables.shape.Add(id, new Shape());
                    tables.box.Add(id, new BoxShape());
                    return id.ToString();
                });
                www.AddHandler("/phy/new_capsule/",  req => {
                    var x = ulong.Parse(req);
                    var id = tables.descEntity.Next() + x;
                    tables.shape.Add(id, new Shape());
                    tables.capsule.Add(id, new CapsuleShape());
                    return id.ToString();
                });
                www.AddHandler("/phy/new_character_controller/",  req => {
                    var x = ulong.Parse(req);
                    var id = tables.descEntity.Next() + x;
                    tables.characterController.Add(id, new CharacterControllerDesc());
                    return id.ToString();
                });
                www.AddHandler("/phy/init_tables/",  ctx => {
                    backend.LoadCommonData(tables);
                    return "";
                });

                // The lambda reads the tables field on every call, so the editor sees any set
                // installed later by InitCommonData.
                editor.AddTableSetEdit("phy", () => tables);
            });
        }

        /// <summary>
        /// Succeeds only when a backend is set and its Start returns true; tables are then loaded,
        /// and never into a backend that failed.
        /// </summary>
        public bool Start()
        {
            var ok = backend!=null && backend.Start();
            if(ok)
            {
                backend.LoadCommonData(tables);
            }
            return ok;
        }

        public void Shutdown()
        {
            if(backend!=null)
            {
                backend.Shutdown();
            }
        }


        public PhyBepuBackend SetBackend(CreateBackend create)
        {
            backend = create(this);
            return backend;
        }


        /// <summary>
        /// Replaces the tables without loading them; the backend gets them on the next Start or
        /// init_tables request.
        /// </summary>
        public void InitCommonData(PhyDescTables t)
        {
            tables = t;
        }
    }

    public class PhyDescTables : TableSet<PhyDescTables>
    {
        [Range(5000000000,5500000000)]
        public EIDRange descEntity;
        public Table<RigidBody> rigidBody;
        public Table<Material> material;
        public Table<Label> label;
        public Table<Shape> shape;
        public Table<SphereShape> sphere;
        public Table<BoxShape> box;
        public Table<CapsuleShape> capsule;
        public Table<CharacterControllerDesc> characterController;
        public Table<HitBoxDesc> hitBoxDesc;
        public Table<MannequinDesc> mannequinDesc;
        /// <summary>
        /// Hit box description ids come from the band just above descEntity; MannequinDesc.GetID
        /// builds ids from 6,000,000,000 up.
        /// </summary>
        [Range(5500000000,6000000000)]
        public EIDRange hitBoxDescEntity;
    }
}
