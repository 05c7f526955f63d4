/*
 * Writes a small structural model to the SQLite file named by the first argument, then reopens the
 * file and reads it back in three ways. Entities names Beam and Column as the stored types and
 * drops Note from every stored object. Two beams are written on their own. Two columns and a third
 * beam are written inside one transaction, whose outcome is printed.
 */
using FENBEVO.IDBModel.Abstractions;
using FENBEVO.IDBModel.DataDefinition;
using FENBEVO.IDBModel.Storage;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Example
{
    public abstract class Member : IDBEntity
    {
        public int Id { get; set; }
        public string Name { get; set; }
        // Left out of the file by the provider.
        public string Note { get; set; }
    }

    public class Beam : Member
    {
        public double Length { get; set; }
    }

    public class Column : Member
    {
        public double Height { get; set; }
    }

    public class Entities : IEntityTypeProvider
    {
        public Type[] GetTypes() => new[] { typeof(Beam), typeof(Column) };

        public bool IgnoreProperty(PropertyInfo property) => property.Name == nameof(Member.Note);
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no argument, this throws IndexOutOfRangeException before any file is opened.
            var file = args[0];
            using (var writer = new ModelWriter(file, new Entities()))
            {
                writer.Write(new List<Beam>
                {
                    new Beam { Id = 1, Name = "B1", Length = 2.5, Note = "not stored" },
                    new Beam { Id = 2, Name = "B2", Length = 6 },
                });
                // Both writes commit together; if either throws, the callback prints the message
                // and UseTrans returns a failed result.
                var res = writer.UseTrans(() =>
                {
                    writer.Write(new List<Column> { new Column { Id = 3, Name = "C1", Height = 3 }, new Column { Id = 4, Name = "C2", Height = 4 } });
                    writer.WriteSingle(new Beam { Id = 5, Name = "B3", Length = 8 });
                }, ex => Console.WriteLine("rolled back: " + ex.Message));
                Console.WriteLine("batch written: " + res.Success);
            }

            using (var reader = new ModelReader(file, new Entities()))
            {
                // With the transaction committed, only B2 (6) and B3 (8) pass Length > 5, while B1
                // at 2.5 does not.
                foreach (var beam in reader.Get<Beam>(b => b.Length > 5))
                    Console.WriteLine($"long beam {beam.Id} {beam.Name} {beam.Length}");
                foreach (var member in reader.GetFromBaseType<Member>(m => true))
                    Console.WriteLine($"member {member.GetType().Name} {member.Id} {member.Name}");
                // GetFromType returns object, and the cast holds because it returns a list of the
                // requested runtime type.
                foreach (var column in (List<Column>)reader.GetFromType(typeof(Column)))
                    Console.WriteLine($"column {column.Id} {column.Name} {column.Height}");
            }
        }
    }
}
