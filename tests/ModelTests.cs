/*
 * xUnit tests that write Beam and Slab objects to a temporary SQLite file and read them back
 * through ModelWriter, ModelReader, SqlAdapter and the reflection helpers. Each test gets its own
 * random file, which Dispose deletes. Provider names Beam and Slab as the stored types and ignores
 * the properties named in its constructor, so most tests leave Note out. Beams and Slab build new
 * expected objects on every call, and Assert.Equivalent compares them with what was read. The
 * theories run once with the emit helper and once with the plain one, switched through static
 * SqlUtility settings.
 */
using FENBEVO.IDBModel.Abstractions;
using FENBEVO.IDBModel.DataDefinition;
using FENBEVO.IDBModel.Storage;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace FENBEVO.IDBModel.Tests
{
    public enum Kind { Steel, Concrete }

    /// <summary>
    /// Element is abstract and has no table of its own, so it is read only through GetFromBaseType.
    /// </summary>
    public abstract class Element : IDBEntity
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class Beam : Element
    {
        public double Length { get; set; }
        public Kind Kind { get; set; }
        public bool Active { get; set; }
        public DateTime Made { get; set; }
        public int? Grade { get; set; }
        /// <summary>
        /// When Note is ignored, a read Beam keeps this initializer, which is why freshly built
        /// Beams() still match what is read back.
        /// </summary>
        public string Note { get; set; } = "default";
    }

    public class Slab : Element
    {
        public double Thickness { get; set; }
    }

    /// <summary>
    /// Orphan is not in the provider's list and has no table. Writes of it return 0, Get gives an
    /// empty list and GetFromType gives null.
    /// </summary>
    public class Orphan : IDBEntity
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// Each closed Probe&lt;T&gt; is a distinct type with one Id property, which gives J10 many
    /// types to reflect over for the first time.
    /// </summary>
    public class Probe<T>
    {
        public int Id { get; set; }
    }

    public class Provider : IEntityTypeProvider
    {
        private readonly string[] m_ignore;

        public Provider(params string[] ignore)
        {
            m_ignore = ignore;
        }

        public Type[] GetTypes() => new[] { typeof(Beam), typeof(Slab) };

        /// <summary>
        /// Names are matched exactly and case-sensitively by the default string equality.
        /// </summary>
        public bool IgnoreProperty(PropertyInfo property) => m_ignore.Contains(property.Name);
    }

    // One class, so the tests that switch SqlUtility.EnableObjectEmit run one after another.
    public class ModelTests : IDisposable
    {
        private static readonly DateTime Made = new DateTime(2024, 5, 6, 7, 8, 9);
        /// <summary>
        /// Only a path is chosen here; the file exists once a writer or connection opens it.
        /// </summary>
        private readonly string m_file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// File.Delete does not throw when the file was never created.
        /// </summary>
        public void Dispose() => File.Delete(m_file);

        /// <summary>
        /// B1 sets every property. B2 leaves Kind, Active, Made and Grade at their defaults, and at
        /// Length 7 it is the only beam over 5.
        /// </summary>
        private static List<Beam> Beams() => new List<Beam>
        {
            new Beam { Id = 1, Name = "B1", Length = 2.5, Kind = Kind.Concrete, Active = true, Made = Made, Grade = 3 },
            new Beam { Id = 2, Name = "B2", Length = 7 },
        };

        private static Slab Slab() => new Slab { Id = 3, Name = "S1", Thickness = 0.2 };

        /// <summary>
        /// The writer is disposed before any reader opens the same file.
        /// </summary>
        private void WriteModel()
        {
            using (var writer = new ModelWriter(m_file, new Provider("Note")))
            {
                writer.Write(Beams());
                writer.WriteSingle(Slab());
            }
        }

        /// <summary>
        /// The setting is static and shared by all tests. The default helper is dropped so that the
        /// next GetDefaultObjectReflection follows the new setting, as J10 checks.
        /// </summary>
        private static void UseEmit(bool emit)
        {
            SqlUtility.EnableObjectEmit = emit;
            SqlUtility.RemoveDefaultObjectReflection();
        }

        [Fact]
        public void J1_WriterCreatesOneTablePerTypeAndNeedsAProvider()
        {
            // The writer rejects a null provider, unlike the reader in J5.
            Assert.Throws<ArgumentException>(() => new ModelWriter(m_file, null));
            new ModelWriter(m_file, new Provider("Note")).Dispose();
            var schema = SqlAdapter.GetTableSchema(m_file);
            // Each table is named after its type with an s added.
            Assert.Equal(new[] { "Beams", "Slabs" }, schema.Keys.OrderBy(k => k));
            // Note has no column because the provider ignores it. The other seven properties each
            // get one, including Id and Name inherited from Element.
            Assert.Equal(new[] { "Active", "Grade", "Id", "Kind", "Length", "Made", "Name" }, schema["Beams"].OrderBy(c => c));
        }

        [Fact]
        public void J2_WriteReturnsRowsAndSkipsTypesWithoutTable()
        {
            using (var writer = new ModelWriter(m_file, new Provider("Note")))
            {
                // Write takes IList<T>, so an array works as well as a List.
                Assert.Equal(2, writer.Write(Beams().ToArray()));
                Assert.Equal(1, writer.WriteSingle(Slab()));
                // A type without a table writes nothing and returns 0 instead of throwing.
                Assert.Equal(0, writer.Write(new List<Orphan> { new Orphan() }));
                Assert.Equal(0, writer.WriteSingle(new Orphan()));
            }
            using (var reader = new ModelReader(m_file, new Provider("Note")))
            {
                Assert.Equal(2, reader.Get<Beam>().Count);
                Assert.Empty(reader.Get<Orphan>());
            }
        }

        [Fact]
        public void J3_TransactionsKeepCommittedRowsOnly()
        {
            Exception seen = null;
            using (var writer = new ModelWriter(m_file, new Provider("Note")))
            {
                // Slab 1 is committed and slab 2 is rolled back.
                writer.StartTrans();
                writer.WriteSingle(new Slab { Id = 1 });
                writer.CommitTrans();
                writer.StartTrans();
                writer.WriteSingle(new Slab { Id = 2 });
                writer.RollbackTrans();
                // Data carries the value the delegate returned, which here is the row count from
                // Write.
                Assert.Equal(2, writer.UseTrans(() => writer.Write(Beams()), null).Data);
                // The throw comes after slab 3 is written, so the rollback removes it. The
                // callback receives the same exception object that the result holds, and ErrMsg is
                // its message.
                var failed = writer.UseTrans(() =>
                {
                    writer.WriteSingle(new Slab { Id = 3 });
                    throw new InvalidOperationException("boom");
                }, ex => seen = ex);
                Assert.False(failed.Success);
                Assert.Same(seen, failed.Error);
                Assert.Equal("boom", failed.ErrMsg);
            }
            using (var reader = new ModelReader(m_file, new Provider("Note")))
            {
                // Of slabs 1, 2 and 3, only the committed slab 1 remains.
                Assert.Equal(new[] { 1 }, reader.Get<Slab>().Select(s => s.Id));
                Assert.Equal(2, reader.Get<Beam>().Count);
            }
        }

        [Fact]
        public void J4_ReaderFiltersAndLeavesDefaultsWithoutColumn()
        {
            // An older entity type without Grade wrote this file; Note is never stored.
            var beams = Beams();
            beams[0].Note = "written";
            using (var writer = new ModelWriter(m_file, new Provider("Note", "Grade")))
                writer.Write(beams);
            using (var reader = new ModelReader(m_file, new Provider("Note")))
            {
                var expected = Beams()[0];
                // With no Grade column, B1's Grade stays null instead of 3. Note also comes back
                // as the initializer, not as "written".
                expected.Grade = null;
                // Length < 5 picks B1 at 2.5 and leaves out B2 at 7.
                Assert.Equivalent(expected, Assert.Single(reader.Get<Beam>(b => b.Length < 5)));
                Assert.Equal(new[] { "B2" }, reader.GetEnumerable<Beam>(b => b.Id == 2).Select(b => b.Name));
            }
        }

        [Fact]
        public void J5_ReaderWithoutProviderReadsRawRows()
        {
            WriteModel();
            // A reader without a provider knows no entity types, yet Get<Beam> still reads the
            // Beams table. The table has no Note column, so Note keeps its initializer.
            using (var reader = new ModelReader(m_file, null))
            {
                Assert.Empty(reader.GetEntityTypes());
                Assert.Equivalent(Beams()[0], Assert.Single(reader.Get<Beam>(b => b.Id == 1)));
            }
        }

        [Theory, InlineData(true), InlineData(false)]
        public void J6_GetFromBaseTypeBuildsEverySubtype(bool emit)
        {
            UseEmit(emit);
            WriteModel();
            using (var reader = new ModelReader(m_file, new Provider("Note")))
            {
                // Id != 2 drops B2 and leaves B1 as a Beam and S1 as a Slab, which makes 2 in all.
                var elements = reader.GetFromBaseType<Element>(e => e.Id != 2);
                Assert.Equivalent(Beams()[0], elements.OfType<Beam>().Single());
                Assert.Equivalent(Slab(), elements.OfType<Slab>().Single());
                Assert.Equal(2, elements.Count);
            }
        }

        [Theory, InlineData(true), InlineData(false)]
        public void J7_GetFromTypeReturnsListOfRuntimeType(bool emit)
        {
            UseEmit(emit);
            WriteModel();
            using (var reader = new ModelReader(m_file, new Provider("Note")))
            {
                // The result is typed object but is a List<Beam>. The predicate receives object,
                // so it casts before reading Id.
                var beams = Assert.IsType<List<Beam>>(reader.GetFromType(typeof(Beam), b => ((Beam)b).Id == 1));
                Assert.Equivalent(Beams()[0], Assert.Single(beams));
                // Orphan has no table and gives null, while Element below throws
                // ArgumentException.
                Assert.Null(reader.GetFromType(typeof(Orphan)));
                Assert.Throws<ArgumentException>(() => reader.GetFromType(typeof(Element)));
            }
        }

        [Fact]
        public void J8_GetFromBaseTypeReturnsRowsOfTablesHoldingAllProperties()
        {
            WriteModel();
            using (var reader = new ModelReader(m_file, new Provider("Note")))
            {
                // Keys are table names. Every table whose columns cover Element's Id and Name is
                // included, so both Beams and Slabs are.
                var rows = reader.GetFromBaseType(typeof(Element));
                Assert.Equal(new[] { "Beams", "Slabs" }, rows.Keys.OrderBy(k => k));
                Assert.Equal("S1", Assert.Single(rows["Slabs"])["Name"]);
                // Slabs lacks Length and Beam's other columns, so only Beams holds every Beam
                // property.
                Assert.Equal(new[] { "Beams" }, reader.GetFromBaseType(typeof(Beam)).Keys);
            }
        }

        [Fact]
        public void J9_GetTableSchemaLeavesViewsOut()
        {
            WriteModel();
            // The view is created straight through Microsoft.Data.Sqlite, outside the library.
            using (var conn = new SqliteConnection("Data Source=" + m_file))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "CREATE VIEW LongBeams AS SELECT * FROM Beams WHERE Length > 5";
                    cmd.ExecuteNonQuery();
                }
            }
            // The LongBeams view does not appear, though it lives in the same file.
            Assert.Equal(new[] { "Beams", "Slabs" }, SqlAdapter.GetTableSchema(m_file).Keys.OrderBy(k => k));
        }

        [Theory, InlineData(true, typeof(ObjectReflectionEmit)), InlineData(false, typeof(ObjectReflection))]
        public void J10_ObjectReflectionConvertsAndMatchesNames(bool emit, Type helper)
        {
            UseEmit(emit);
            var reflection = SqlUtility.GetDefaultObjectReflection();
            Assert.IsType(helper, reflection);
            // The values are given as SQLite returns them: long for numbers, enums and bools, and
            // a string for the DateTime. 1L becomes Kind.Concrete and Active true. The null Note
            // is skipped, so it keeps its initializer, and "Unknown" matches no property and is
            // skipped too.
            var beam = (Beam)reflection.NewObject(typeof(Beam), new Dictionary<string, object>
            {
                ["Id"] = 1L, ["Name"] = "B1", ["Length"] = 2.5, ["Kind"] = 1L, ["Active"] = 1L,
                ["Made"] = "2024-05-06 07:08:09", ["Grade"] = 3L, ["Note"] = null, ["Unknown"] = 1L,
            });
            Assert.Equivalent(Beams()[0], beam);
            // The long 9 is converted to the double 9.0, which GetValue then returns.
            Assert.True(reflection.SetValue(beam, "Length", 9L));
            // A null value is refused with false, and Name stays "B1".
            Assert.False(reflection.SetValue(beam, "Name", null));
            Assert.Equal(9.0, reflection.GetValue(beam, "Length"));
            // "Len" is contained in "Length", so only the non-exact match accepts it.
            Assert.True(reflection.HasProperty(typeof(Beam), "Len", false));
            Assert.False(reflection.HasProperty(typeof(Beam), "Len", true));

            // Threads that meet a type for the first time together must each get its members.
            var probes = typeof(object).Assembly.GetExportedTypes().Where(t => t.IsClass && !t.ContainsGenericParameters)
                .Select(t => typeof(Probe<>).MakeGenericType(t)).ToArray();
            // SignalAndWait lines all eight threads up on the same Probe type before each call, so
            // all of them meet each type at the same moment.
            var barrier = new Barrier(8);
            Exception error = null;
            var threads = Enumerable.Range(0, 8).Select(_ => new Thread(() =>
            {
                foreach (var t in probes)
                {
                    barrier.SignalAndWait();
                    try
                    {
                        reflection.HasProperty(t, "Id", true);
                    }
                    catch (Exception ex)
                    {
                        // Only the last exception is kept, but any exception at all fails the
                        // assertion below.
                        error = ex;
                    }
                }
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            Assert.Null(error);
        }
    }
}
