// Stand-in for the platform's Project MCP server (:6107): an in-memory project with the tools the
// orchestrator's code and prompts name. The diagram render is a blank placeholder picture.
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;

namespace CyneRex.AI.StandIns;

public sealed class ProjectState
{
    public List<string> Actions { get; } = [];
    public bool Recording { get; set; }
}

[McpServerToolType]
public sealed class ProjectTools(ProjectState project)
{
    /// <summary>A 1x1 white PNG.</summary>
    private const string PlaceholderPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC";

    [McpServerTool(Name = "GetProjectStructure"), Description("The project's actions and whether recording is on.")]
    public string GetProjectStructure()
    {
        lock (project)
            return JsonSerializer.Serialize(new { actions = project.Actions, recording = project.Recording });
    }

    [McpServerTool(Name = "AddAction"), Description("Appends one action to the project.")]
    public string AddAction(string action)
    {
        lock (project)
        {
            project.Actions.Add(action);
            return JsonSerializer.Serialize(new { success = true, body = new { count = project.Actions.Count } });
        }
    }

    [McpServerTool(Name = "SetRecording"), Description("Turns recording on (\"true\") or off (\"false\").")]
    public string SetRecording(string value)
    {
        lock (project)
            project.Recording = bool.Parse(value);
        return JsonSerializer.Serialize(new { success = true, body = new { recording = project.Recording } });
    }

    /// <summary>
    /// mode is only echoed back; the image is always the 1x1 placeholder, never a rendered diagram.
    /// </summary>
    [McpServerTool(Name = "GetDiagramImage"), Description("Renders the project diagram as a PNG.")]
    public string GetDiagramImage(string mode) =>
        JsonSerializer.Serialize(new
        {
            success = true,
            body = new { mode, width = 1, height = 1, mimeType = "image/png", imageBase64 = PlaceholderPng },
        });
}
