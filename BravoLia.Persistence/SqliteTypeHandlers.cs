/*
 * Maps raw SQLite reader values to Guid, DateTime and decimal, and writes those types back as
 * command parameters. Each of the six handler classes is a thin wrapper that sends reads through
 * one of the To* converters and writes through one of the Set* converters. The To* methods turn
 * any stored shape into a nullable value. ForDestination then decides, from the type Dapper asks
 * for, whether a missing value stays null or becomes the type default. Registration order lives in
 * SqliteDatabaseContext: these handlers only take effect once its built-in type maps are removed.
 */
using System;
using System.Data;
using System.Globalization;
using Dapper;

namespace BravoLia.Persistence
{
    // Handlers Dapper enregistrés par SqliteDatabaseContext.RegisterTypeHandlers.
    // SQLite garde les Guid et les dates en TEXT, les montants en REAL (parfois TEXT ou INTEGER).
    // Dapper enregistre un handler de T aussi pour T? (et inversement) : chaque handler lit donc
    // toutes les formes. NULL, une chaîne vide ou un texte illisible donnent null (nullable) ou
    // Guid.Empty / DateTime.MinValue / 0.

    internal static class SqliteValueConverter
    {
        public static Guid? ToGuid(object value)
        {
            switch (value)
            {
                case null:
                case DBNull:
                    return null;
                case Guid g:
                    return g;
                // Only a 16-byte blob is read as binary. Guid(byte[]) uses the .NET byte layout,
                // so its text form differs from a plain hex dump of the blob. A blob of any other
                // length falls to the text parse and comes back null.
                case byte[] b when b.Length == 16:
                    return new Guid(b);
                default:
                    // Certains ids semés ne sont pas des Guid ('term-pos-01', 'admin') : lus comme vides.
                    return Guid.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim(), out var g2) ? g2 : null;
            }
        }

        public static DateTime? ToDateTime(object value)
        {
            switch (value)
            {
                case null:
                case DBNull:
                    return null;
                case DateTime d:
                    return d;
                // The offset is folded into the instant, and the result has Kind Utc, so the
                // original offset is lost.
                case DateTimeOffset dto:
                    return dto.UtcDateTime;
                case string s:
                    // With RoundtripKind, text ending in Z parses with Kind Utc, while zone-less
                    // text such as datetime('now') output stays Unspecified.
                    if (string.IsNullOrWhiteSpace(s)) return null;
                    // "o" (ISO aller-retour, 'Z' pour UTC) ou "yyyy-MM-dd HH:mm:ss" de datetime('now').
                    return DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) ? parsed : null;
                // Integers count seconds from the Unix epoch, so 86400 reads as the second day of
                // 1970 at midnight UTC. FromUnixTimeSeconds throws for values outside its range
                // instead of returning null.
                case long l:
                    // Secondes Unix (strftime('%s')).
                    return DateTimeOffset.FromUnixTimeSeconds(l).UtcDateTime;
                case int i:
                    return DateTimeOffset.FromUnixTimeSeconds(i).UtcDateTime;
                // The julianday() value is shifted onto the OLE Automation scale. For example,
                // 2451545.0 minus 2415018.5 gives 36526.5, which is noon on the first day of 2000.
                case double jd:
                    // Jour julien (julianday()).
                    return DateTime.SpecifyKind(DateTime.FromOADate(jd - 2415018.5), DateTimeKind.Utc);
                default:
                    // Any other runtime type is turned into invariant text and then parsed like a
                    // string.
                    return DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var other) ? other : null;
            }
        }

        public static decimal? ToDecimal(object value)
        {
            switch (value)
            {
                case null:
                case DBNull:
                    return null;
                case decimal m:
                    return m;
                // Convert.ToDecimal rounds a double to 15 significant digits, so a stored
                // 0.30000000000000004 reads back as 0.3.
                case double d:
                    return Convert.ToDecimal(d);
                case float f:
                    return Convert.ToDecimal(f);
                case long l:
                    return l;
                case int i:
                    return i;
                case string s:
                    if (string.IsNullOrWhiteSpace(s)) return null;
                    // A comma is turned into a dot, so "12,5" reads as 12.5. Text with both
                    // separators, such as "1.234,5", becomes "1.234.5" and gives null.
                    return decimal.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
                default:
                    // Unlike the other branches, this call throws for a value it cannot convert
                    // instead of returning null.
                    return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
        }

        // null reste null pour une destination nullable ; sinon la valeur par défaut du type.
        public static object? ForDestination<T>(T? value, Type destinationType) where T : struct
        {
            if (value.HasValue) return value.Value;
            // A null value becomes the boxed default(T) only for a non-nullable value-type
            // destination, which gives Guid.Empty, DateTime.MinValue or 0m. A destination such as
            // Guid?, or a reference type, gets null.
            return Nullable.GetUnderlyingType(destinationType) == null && destinationType.IsValueType ? default(T) : null;
        }

        public static void SetGuid(IDbDataParameter parameter, Guid? value)
        {
            // Guid.ToString() writes the lowercase 36-character hyphenated form. An SQL equality
            // test therefore matches only ids stored in exactly that form.
            parameter.DbType = DbType.String;
            parameter.Value = value.HasValue ? value.Value.ToString() : DBNull.Value;
        }

        // Même forme que les DateTime.UtcNow.ToString("o") du code : l'ordre du texte suit l'ordre des dates
        // et date()/datetime() de SQLite la comprennent.
        public static void SetDateTime(IDbDataParameter parameter, DateTime? value)
        {
            parameter.DbType = DbType.String;
            // The "o" format keeps the Kind: Utc ends in Z, Local carries its offset, and
            // Unspecified carries no zone. All three keep seven fractional digits.
            parameter.Value = value.HasValue ? value.Value.ToString("o", CultureInfo.InvariantCulture) : DBNull.Value;
        }

        public static void SetDecimal(IDbDataParameter parameter, decimal? value)
        {
            // Amounts travel as REAL through a double cast, and are rounded to 15 significant
            // digits when read back by ToDecimal. Three-decimal amounts such as 12.345 come back
            // unchanged.
            parameter.DbType = DbType.Double;
            parameter.Value = value.HasValue ? (double)value.Value : DBNull.Value;
        }
    }

    // Chaque handler réimplémente aussi ITypeHandler.Parse : Dapper garde un seul handler pour T et T?,
    // et une valeur illisible doit rendre null pour T? mais default(T) pour T.
    public class GuidTypeHandler : SqlMapper.TypeHandler<Guid>, SqlMapper.ITypeHandler
    {
        public override Guid Parse(object value) => SqliteValueConverter.ToGuid(value) ?? Guid.Empty;
        public override void SetValue(IDbDataParameter parameter, Guid value) => SqliteValueConverter.SetGuid(parameter, value);
        object SqlMapper.ITypeHandler.Parse(Type destinationType, object value) => SqliteValueConverter.ForDestination(SqliteValueConverter.ToGuid(value), destinationType);
    }

    public class NullableGuidTypeHandler : SqlMapper.TypeHandler<Guid?>, SqlMapper.ITypeHandler
    {
        public override Guid? Parse(object value) => SqliteValueConverter.ToGuid(value);
        public override void SetValue(IDbDataParameter parameter, Guid? value) => SqliteValueConverter.SetGuid(parameter, value);
        object SqlMapper.ITypeHandler.Parse(Type destinationType, object value) => SqliteValueConverter.ForDestination(SqliteValueConverter.ToGuid(value), destinationType);
    }

    public class DateTimeTypeHandler : SqlMapper.TypeHandler<DateTime>, SqlMapper.ITypeHandler
    {
        public override DateTime Parse(object value) => SqliteValueConverter.ToDateTime(value) ?? DateTime.MinValue;
        public override void SetValue(IDbDataParameter parameter, DateTime value) => SqliteValueConverter.SetDateTime(parameter, value);
        object SqlMapper.ITypeHandler.Parse(Type destinationType, object value) => SqliteValueConverter.ForDestination(SqliteValueConverter.ToDateTime(value), destinationType);
    }

    public class NullableDateTimeTypeHandler : SqlMapper.TypeHandler<DateTime?>, SqlMapper.ITypeHandler
    {
        public override DateTime? Parse(object value) => SqliteValueConverter.ToDateTime(value);
        public override void SetValue(IDbDataParameter parameter, DateTime? value) => SqliteValueConverter.SetDateTime(parameter, value);
        object SqlMapper.ITypeHandler.Parse(Type destinationType, object value) => SqliteValueConverter.ForDestination(SqliteValueConverter.ToDateTime(value), destinationType);
    }

    public class DecimalTypeHandler : SqlMapper.TypeHandler<decimal>, SqlMapper.ITypeHandler
    {
        public override decimal Parse(object value) => SqliteValueConverter.ToDecimal(value) ?? 0m;
        public override void SetValue(IDbDataParameter parameter, decimal value) => SqliteValueConverter.SetDecimal(parameter, value);
        object SqlMapper.ITypeHandler.Parse(Type destinationType, object value) => SqliteValueConverter.ForDestination(SqliteValueConverter.ToDecimal(value), destinationType);
    }

    public class NullableDecimalTypeHandler : SqlMapper.TypeHandler<decimal?>, SqlMapper.ITypeHandler
    {
        public override decimal? Parse(object value) => SqliteValueConverter.ToDecimal(value);
        public override void SetValue(IDbDataParameter parameter, decimal? value) => SqliteValueConverter.SetDecimal(parameter, value);
        object SqlMapper.ITypeHandler.Parse(Type destinationType, object value) => SqliteValueConverter.ForDestination(SqliteValueConverter.ToDecimal(value), destinationType);
    }
}
