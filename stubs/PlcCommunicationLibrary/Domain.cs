// Stand-in for the controller's communication library, which is not to be had here. A controller
// is a device and is not rebuilt: this library simulates controllers in memory (PLCCommunicationLibrary.cs).
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PlcCommunicationLibrary.Public;
using PlcCommunicationLibrary.Public.ServiceSymbols;

namespace PlcCommunicationLibrary.Domain
{
    /// <summary>The target that a login names.</summary>
    public sealed class DeviceInfo
    {
        public string? TargetID { get; set; }
        public string? TargetVersion { get; set; }
        public string? Modification { get; set; }
    }

    public sealed class UploadData
    {
        public ReadOnlyMemory<byte> Data { get; set; }
        public string Filename { get; set; } = "";
    }

    public interface IPlcInfo
    {
        string Hostname { get; }
        string FirmwareVersion { get; }
        string Model { get; }
        string Modification { get; }
        bool IsRunning { get; }
    }

    public interface IApplicationInformation
    {
        string ProjectID { get; }
        string ProjectRevision { get; }
    }

    /// <summary>An open login on one controller, until Logout.</summary>
    public sealed class PlcCommunicationSession
    {
        internal PlcCommunicationSession(SimulatedController controller)
        {
            Controller = controller;
            SymbolsIO = new SymbolsIO(this);
            PLCfiles = new PlcFiles(this);
        }

        internal SimulatedController Controller { get; }
        public SymbolsIO SymbolsIO { get; }
        public PlcFiles PLCfiles { get; }
    }

    public sealed class PlcFiles
    {
        private readonly PlcCommunicationSession _session;

        internal PlcFiles(PlcCommunicationSession session) => _session = session;

        public Task UploadFromData(ImmutableArray<UploadData> data, IProgress<int> progress, CancellationToken token) =>
            PLCCommunicationLibrary.Use(_session, controller =>
            {
                foreach (var file in data)
                {
                    controller.Files[file.Filename] = file.Data.ToArray();
                    controller.Log($"file {file.Filename} stored, {file.Data.Length} bytes");
                }
                return true;
            });
    }

    /// <summary>The variables of the controller's programs, their values and its force list.</summary>
    public sealed class SymbolsIO
    {
        private readonly PlcCommunicationSession _session;

        internal SymbolsIO(PlcCommunicationSession session) => _session = session;

        public Task<IEnumerable<IVariable>> GetVariables() =>
            PLCCommunicationLibrary.Use(_session, controller => controller.Programs.ToList<IVariable>().AsEnumerable());

        public Task<IEnumerable<VariableValue>> ReadValues(IEnumerable<IVariable> variables) =>
            PLCCommunicationLibrary.Use(_session, _ =>
                variables.Select(variable => new VariableValue(variable, ((SimulatedVariable)variable).Value)).ToList()
                    .AsEnumerable());

        public Task WriteValue(VariableValue value) => WriteValues([value]);

        public Task WriteValues(IEnumerable<VariableValue> values) =>
            PLCCommunicationLibrary.Use(_session, controller =>
            {
                foreach (var value in values)
                {
                    ((SimulatedVariable)value.Variable).Value = value.ToString();
                    controller.Log($"value written: {value.Variable.Name} = {value}");
                }
                return true;
            });

        /// <summary>The forced values under the given programs.</summary>
        public Task<IEnumerable<VariableValue>> GetForceList(IEnumerable<IVariable> programs) =>
            PLCCommunicationLibrary.Use(_session, _ => programs.Cast<SimulatedVariable>()
                .SelectMany(program => program.Descendants())
                .Where(variable => variable.Forced)
                .Select(variable => new VariableValue(variable, variable.Value)).ToList().AsEnumerable());

        /// <summary>Replaces the force list; each forced value takes effect.</summary>
        public Task SetForceList(IEnumerable<VariableValue> values) =>
            PLCCommunicationLibrary.Use(_session, controller =>
            {
                foreach (var variable in controller.Programs.SelectMany(program => program.Descendants()))
                    variable.Forced = false;
                foreach (var value in values)
                {
                    var variable = (SimulatedVariable)value.Variable;
                    variable.Forced = true;
                    variable.Value = value.ToString();
                }
                controller.Log($"force list set: [{string.Join(", ", values.Select(value => $"{value.Variable.Name} = {value}"))}]");
                return true;
            });
    }
}

namespace PlcCommunicationLibrary.Public.ServiceSymbols
{
    public enum AreaKind
    {
        Local,
        Program
    }

    public interface IVariable
    {
        string Name { get; }
        string TypeName { get; }
        AreaKind Area { get; }
        bool IsValueVisible { get; }
        Task<IReadOnlyList<IVariable>> GetChildren();

        /// <summary>The value that the text gives for this variable's type; throws on text the type refuses.</summary>
        VariableValue Parse(string text);
    }

    public sealed class VariableValue
    {
        private readonly string _text;

        public VariableValue(IVariable variable, string text)
        {
            Variable = variable;
            _text = text;
        }

        public IVariable Variable { get; }

        public override string ToString() => _text;
    }

    /// <summary>A variable of a simulated controller: a program, a structure with children, or a value of its type.</summary>
    public sealed class SimulatedVariable : IVariable
    {
        public string Name { get; set; } = "";
        public string TypeName { get; set; } = "";
        public AreaKind Area { get; set; }
        public string Value { get; set; } = "";
        public bool Hidden { get; set; }
        public bool Forced { get; set; }
        public List<SimulatedVariable> Children { get; set; } = [];

        public bool IsValueVisible => !Hidden;

        public Task<IReadOnlyList<IVariable>> GetChildren() => Task.FromResult<IReadOnlyList<IVariable>>(Children);

        public VariableValue Parse(string text) => new(this, TypeName.ToUpperInvariant() switch
        {
            "BOOL" => bool.Parse(text) ? "TRUE" : "FALSE",
            "INT" => short.Parse(text, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            "REAL" => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            "STRING" => text,
            _ => throw new FormatException($"{Name} of type {TypeName} takes no value.")
        });

        internal IEnumerable<SimulatedVariable> Descendants() =>
            Children.SelectMany(child => child.Descendants().Prepend(child));
    }
}
