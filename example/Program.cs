/*
 * Runs a line-driven console around one CrmHost built with fixed organization and user ids, so
 * repeated runs print the same ids. Main skips blank lines and lines starting with #, hands each
 * other line to Run, and prints either Run's answer or the exception message, so a failing command
 * does not stop the loop. Run calls the organization service, whose requests pass through the
 * host's plug-in steps; ToEntity builds records from the JSON argument and Show prints returned
 * values.
 */
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace PowerChat.Example
{
    /// <summary>
    /// Reads CRM commands from standard input, one a line, and prints what CRM gives back:
    ///   create|update &lt;table&gt; &lt;id&gt; &lt;json&gt;, delete &lt;table&gt; &lt;id&gt;,
    ///   associate|disassociate &lt;relationship&gt; &lt;table&gt; &lt;id&gt; &lt;table&gt; &lt;id&gt;,
    ///   fetch &lt;FetchXML on one line&gt;.
    /// JSON values are text, numbers, true/false, or a lookup {"table": "...", "id": "..."}.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var host = new CrmHost(new Guid("0f3c2a11-5d7e-4b7a-9c61-2a8e4f1d6b01"), "PowerChatDemo", new Guid("7a9d3c55-0b1e-4f2a-8d47-63c1e9b2a4f0"));
            Console.WriteLine($"organization {host.OrganizationId} {host.OrganizationName}");
            Console.WriteLine($"user systemuser {host.UserId}");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) { continue; }
                try
                {
                    Console.WriteLine(Run(host.Service, line));
                }
                catch (Exception e)
                {
                    // CRM shows the user the message of the plug-in's exception.
                    Console.WriteLine("error: " + e.Message);
                }
            }
        }

        static string Run(IOrganizationService service, string line)
        {
            // At most three parts, so the JSON keeps its spaces whole in parts[2]: "update
            // pochat_topic <id> {...}" gives the table, the id and the JSON. A missing part throws
            // and is printed as an error.
            var words = line.Split(new[] { ' ' }, 2);
            var rest = words.Length > 1 ? words[1] : "";
            var parts = rest.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "create":
                    // A create may omit the JSON and then gets an empty object; an update must
                    // have it.
                    service.Create(ToEntity(parts[0], new Guid(parts[1]), parts.Length > 2 ? parts[2] : "{}"));
                    return $"created {parts[0]} {parts[1]}";
                case "update":
                    service.Update(ToEntity(parts[0], new Guid(parts[1]), parts[2]));
                    return $"updated {parts[0]} {parts[1]}";
                case "delete":
                    service.Delete(parts[0], new Guid(parts[1]));
                    return $"deleted {parts[0]} {parts[1]}";
                case "associate":
                case "disassociate":
                    // Split on every space, since all six words are single tokens: "associate
                    // pochat_topic_chat_agent pochat_topic <id> chat_agent <id>" links one topic
                    // to one agent.
                    var link = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var target = new EntityReference(link[1], new Guid(link[2]));
                    var related = new EntityReferenceCollection { new EntityReference(link[3], new Guid(link[4])) };
                    if (words[0] == "associate") { service.Associate(target.LogicalName, target.Id, new Relationship(link[0]), related); }
                    else { service.Disassociate(target.LogicalName, target.Id, new Relationship(link[0]), related); }
                    return $"{words[0]}d {link[0]}";
                case "fetch":
                    // The FetchXML is the rest of the line as typed, so it must stay on one line.
                    var records = service.RetrieveMultiple(new FetchExpression(rest)).Entities;
                    return string.Join(Environment.NewLine, new[] { $"{records.Count} record(s)" }.Concat(records.Select(r =>
                        $"{r.LogicalName} {r.Id}: " + string.Join("; ", r.Attributes.Select(a => $"{a.Key} = {Show(a.Value)}")))));
                default:
                    throw new ArgumentException("unknown command " + words[0]);
            }
        }

        static Entity ToEntity(string table, Guid id, string json)
        {
            var entity = new Entity(table, id);
            foreach (var property in JsonDocument.Parse(json).RootElement.EnumerateObject())
            {
                var value = property.Value;
                switch (value.ValueKind)
                {
                    case JsonValueKind.String: entity[property.Name] = value.GetString(); break;
                    // Whole numbers that fit an int become int and all others decimal: 5 gives an
                    // int, while 2.5 and 3000000000 give decimals.
                    case JsonValueKind.Number: entity[property.Name] = value.TryGetInt32(out var number) ? number : (object)value.GetDecimal(); break;
                    case JsonValueKind.True: case JsonValueKind.False: entity[property.Name] = value.GetBoolean(); break;
                    // An object without table and id properties makes GetProperty throw. A null,
                    // an array or any other kind sets the column to null.
                    case JsonValueKind.Object: entity[property.Name] = new EntityReference(value.GetProperty("table").GetString(), value.GetProperty("id").GetGuid()); break;
                    default: entity[property.Name] = null; break;
                }
            }
            return entity;
        }

        static string Show(object value)
        {
            switch (value)
            {
                case EntityReference reference: return $"{reference.LogicalName} {reference.Id}";
                case OptionSetValue option: return option.Value.ToString();
                // Aliased values from linked entities in FetchXML are shown by their inner value.
                // A null column prints as empty text.
                case AliasedValue aliased: return Show(aliased.Value);
                default: return Convert.ToString(value);
            }
        }
    }
}
