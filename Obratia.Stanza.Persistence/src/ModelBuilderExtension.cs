/*
 * Registers value converters on matching properties of the EF Core model, and uses that to make
 * DateTime values round-trip with a fixed Kind. SetDefaultDateTimeKind calls
 * UseValueConverterForType twice, once for DateTime and once for DateTime?, because matching uses
 * the exact CLR type. That method scans the model's entity types and attaches the converter to
 * each property of that type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Obratia.Stanza.Persistence;

public static class ModelBuilderExtension
{
    public class DateTimeKindValueConverter : ValueConverter<DateTime, DateTime>
    {
        /// <summary>
        /// Writes convert to UTC. Reads treat the stored value as UTC; for a non-UTC kind they
        /// convert it to local time, then stamp the requested kind.
        /// </summary>
        public DateTimeKindValueConverter(
            DateTimeKind kind,
            ConverterMappingHints? mappingHints = default)
            : base(
                v => v.ToUniversalTime(),
                v => DateTime.SpecifyKind(
                    kind == DateTimeKind.Utc
                        ? v
                        : DateTime.SpecifyKind(v, DateTimeKind.Utc).ToLocalTime(),
                    kind),
                mappingHints)
        {
        }
    }

    public static ModelBuilder UseValueConverterForType<T>(
        this ModelBuilder modelBuilder,
        ValueConverter converter)
        => modelBuilder.UseValueConverterForType(typeof(T), converter);

    public static ModelBuilder UseValueConverterForType(
        this ModelBuilder modelBuilder,
        Type type,
        ValueConverter converter)
    {
        // Only entity types already in the model at the time of the call are visited.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var properties = entityType.ClrType
                .GetProperties()
                .Where(p => p.PropertyType == type);

            foreach (var property in properties)
                modelBuilder.Entity(entityType.Name)
                    .Property(property.Name)
                    .HasConversion(converter);
        }
        return modelBuilder;
    }

    public static void SetDefaultDateTimeKind(this ModelBuilder modelBuilder,
        DateTimeKind kind)
    {
        modelBuilder.UseValueConverterForType<DateTime>(new DateTimeKindValueConverter(kind));
        modelBuilder.UseValueConverterForType<DateTime?>(new DateTimeKindValueConverter(kind));
    }
}
