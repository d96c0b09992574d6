/*
 * Builder step for a fourth joined entity. It stores the third entity's component builder and a
 * key selector that turns an E3C1 value into a UInt64 ID to match against fourth-entity IDs. It
 * then lets the caller choose the fourth entity's component table and prepare the finished query
 * against a QueryExecutor.
 */
namespace ES {
  using System;
  public partial class Query {
    public partial class Entity1JoinTo0By0<TS1> where TS1 : new() {
      public partial class E1Components1c<E1C1> where E1C1 : IComponent, new() {
        public partial class Entity2JoinTo1By1<TS2> where TS2 : new() {
          public partial class E2Components2cc<E2C1, E2C2> where E2C1 : IComponent, new() where E2C2 : IComponent, new() {
            public partial class Entity3JoinTo2ByID<TS3> where TS3 : new() {
              public partial class E3Components1c<E3C1> where E3C1 : IComponent, new() {
                public partial class Entity4JoinTo3By1<TS4> where TS4 : new() {
                  public E3Components1c<E3C1> e3c;
                  public Func<TS3, Table<E3C1>> joinTable;
                  /// <summary>
                  /// Reads the UInt64 from each matched third-entity E3C1 value; Exec compares it
                  /// with the IDs gathered for the fourth entity.
                  /// </summary>
                  public Func<E3C1, UInt64> key;
                  public Entity4JoinTo3By1(E3Components1c<E3C1> e3c, Func<TS3, Table<E3C1>> joinTable, Func<E3C1, UInt64> key) {
                    this.e3c = e3c;
                    this.joinTable = joinTable;
                    this.key = key;
                  }
                  /// <summary>
                  /// Each call returns a new builder linked back to this join, so one join step can
                  /// feed several different component choices.
                  /// </summary>
                  public E4Components1c<E4C1> Components<E4C1>(Func<TS4, Table<E4C1>> table1) where E4C1 : IComponent, new() {
                    return new E4Components1c<E4C1>(this, table1);
                  }
                  public partial class E4Components1c<E4C1> where E4C1 : IComponent, new() {
                    public Entity4JoinTo3By1<TS4> parent;
                    /// <summary>
                    /// Given the fourth entity's state object, returns the table holding its single
                    /// component E4C1.
                    /// </summary>
                    public Func<TS4, Table<E4C1>> table1;
                    public E4Components1c(Entity4JoinTo3By1<TS4> parent, Func<TS4, Table<E4C1>> table1) {
                      this.parent = parent;
                      this.table1 = table1;
                    }
                    /// <summary>
                    /// Prepared sets up its enumerators once, so the same object can run Exec many
                    /// times.
                    /// </summary>
                    public Prepared Prepare(QueryExecutor queryExecutor) {
                      return new Prepared(queryExecutor, this);
                    }
                  }
                }
              }
            }
          }
        }
      }
    }
  }
}
