/*
 * Holds one tool call requested by the assistant (its id, tool name and JSON arguments) and turns
 * it into a display label, an optional detail and an icon key. Unknown tool names fall back to the
 * raw name, no detail and the "spark" icon. For create_instance, the detail interpolates
 * class_name and parent_path, so a missing key leaves empty text around " dans ".
 */
using System.Text.Json.Nodes;

namespace Lormenex.Services;

/// <summary>Ce que l'assistant demande d'exécuter : un nom d'outil et ses arguments.</summary>
public sealed class ToolUse(string id, string name, JsonObject args)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public JsonObject Args { get; } = args;
    /// <summary>
    /// Null when the "path" key is absent or holds JSON null; most Describe cases use it as the
    /// detail.
    /// </summary>
    public string? Path => Args["path"]?.ToString();

    /// <summary>Libellé convivial + icône, pour l'affichage (puces, activité, propositions).</summary>
    public (string Label, string? Detail, string Icon) Describe() => Name switch
    {
        "list_children" => ("Exploration", Path, "folder"),
        "read_script" => ("Lecture", Path, "file"),
        "write_script" => ("Écriture", Path, "pencil"),
        "create_instance" => ("Création", $"{Args["class_name"]} dans {Args["parent_path"]}", "file-plus"),
        "delete_instance" => ("Suppression", Path, "trash"),
        "rename_instance" => ("Renommage", Path, "pencil"),
        "move_instance" => ("Déplacement", Path, "folder"),
        "find_instances" => ("Recherche", Args["query"]?.ToString(), "search"),
        "get_properties" => ("Propriétés", Path, "search"),
        "set_properties" => ("Modification", Path, "pencil"),
        "load_skill" => ("Compétence", Args["name"]?.ToString(), "spark"),
        "search_docs" => ("Documentation", Args["query"]?.ToString(), "search"),
        "read_doc" => ("Documentation", Args["path"]?.ToString(), "file"),
        "search_assets" => ("Bibliothèque", Args["query"]?.ToString(), "search"),
        "insert_asset" => ("Asset", Args["name"]?.ToString() ?? Args["asset_id"]?.ToString(), "file-plus"),
        _ => (Name, null, "spark"),
    };
}
