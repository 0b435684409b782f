/*
 * The JSON form of the skill catalogue and the monster book. Their entries also hold a WPF
 * picture, which is not saved and which reflecting over a whole entry would load; so the saved
 * members of an entry are listed here, under the names reflection gives them, and every other
 * type is left to the default resolver.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace DrataVel.Services;

internal static class CatalogueJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        TypeInfoResolver = JsonTypeInfoResolver.Combine(new EntryResolver(), new DefaultJsonTypeInfoResolver()),
    };

    private sealed class EntryResolver : IJsonTypeInfoResolver
    {
        public JsonTypeInfo? GetTypeInfo(Type type, JsonSerializerOptions options) =>
            type == typeof(SkillEntry) ? Describe<SkillEntry>(options,
                ("Id", typeof(string), e => e.Id, (e, v) => e.Id = (string)v!),
                ("Job", typeof(string), e => e.Job, (e, v) => e.Job = (string)v!),
                ("Name", typeof(string), e => e.Name, (e, v) => e.Name = (string)v!),
                ("Icon", typeof(string), e => e.Icon, (e, v) => e.Icon = (string)v!))
            : type == typeof(MonsterEntry) ? Describe<MonsterEntry>(options,
                ("Name", typeof(string), e => e.Name, (e, v) => e.Name = (string)v!),
                ("Level", typeof(int), e => e.Level, (e, v) => e.Level = (int)v!),
                ("Tier", typeof(string), e => e.Tier, (e, v) => e.Tier = (string)v!),
                ("Picture", typeof(string), e => e.Picture, (e, v) => e.Picture = (string?)v),
                ("Links", typeof(List<string>), e => e.Links, (e, v) => e.Links = (List<string>)v!))
            : null;

        private static JsonTypeInfo Describe<T>(JsonSerializerOptions options, params (string Name, Type Type, Func<T, object?> Get, Action<T, object?> Set)[] members)
            where T : new()
        {
            var info = JsonTypeInfo.CreateJsonTypeInfo<T>(options);
            info.CreateObject = () => new T();
            foreach (var (name, memberType, get, set) in members)
            {
                var property = info.CreateJsonPropertyInfo(memberType, name);
                property.Get = o => get((T)o);
                property.Set = (o, v) => set((T)o, v);
                info.Properties.Add(property);
            }
            return info;
        }
    }
}
