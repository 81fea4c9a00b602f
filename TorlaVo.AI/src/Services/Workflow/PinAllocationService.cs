/*
 * Assigns Arduino Uno R3 pins to component requests from a fixed pin table and writes the result
 * as JSON and a Markdown report into the project's workflow folder. Pins are taken from a working
 * copy of the table in a fixed order: D0 and D1 are held back unless UART is requested, then
 * user-reserved pins are removed, then preferred pins, then the remaining requests by function
 * priority. I2C and SPI claim their whole pin groups, and other functions take the first free pin
 * whose capabilities include them. Each removed pin gets exactly one entry in Allocations, and
 * every unmet request becomes a conflict string instead of stopping the run.
 */
using System.Text.Json;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Specification;

namespace TorlaVo.AI.Services.Workflow;

public static class PinAllocationService
{
    /// <summary>
    /// Indented output for the persisted pin-allocation.json only.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    // Defined Arduino Uno R3 Pinout
    private static readonly List<PinDefinition> ArduinoUnoPins =
        new()
        {
            // Digital Pins
            new PinDefinition { Name = "D0", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.Uart } },
            new PinDefinition { Name = "D1", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.Uart } },
            new PinDefinition { Name = "D2", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.Interrupt } },
            new PinDefinition { Name = "D3", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.Interrupt, PinFunction.Pwm } },
            new PinDefinition { Name = "D4", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput } },
            new PinDefinition { Name = "D5", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.Pwm } },
            new PinDefinition { Name = "D6", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.Pwm } },
            new PinDefinition { Name = "D7", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput } },
            new PinDefinition { Name = "D8", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput } },
            new PinDefinition { Name = "D9", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.Pwm } },
            new PinDefinition { Name = "D10", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.Pwm, PinFunction.Spi } },
            new PinDefinition { Name = "D11", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.Pwm, PinFunction.Spi } },
            new PinDefinition { Name = "D12", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.Spi } },
            new PinDefinition { Name = "D13", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.Spi } },

            // Analog Pins
            new PinDefinition { Name = "A0", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.AnalogIn } },
            new PinDefinition { Name = "A1", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.AnalogIn } },
            new PinDefinition { Name = "A2", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.AnalogIn } },
            new PinDefinition { Name = "A3", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.AnalogIn } },
            new PinDefinition { Name = "A4", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.AnalogIn, PinFunction.I2c } },
            new PinDefinition { Name = "A5", Capabilities = { PinFunction.GpioInput, PinFunction.GpioOutput, PinFunction.AnalogIn, PinFunction.I2c } }
        };

    public static async Task<PinAllocationResult> AllocatePinsAsync(DesignWorkflow workflow, List<PinAllocationRequest> requests)
    {
        // A specification-bound run is refused before any pin is touched, so no files are written
        // for it.
        if (SpecificationRunBinding.RequireExecution(workflow,
            WorkflowStage.PinAllocation) is not null)
            throw new NotSupportedException(
                "This allocator uses Arduino Uno pins. A specification-bound " +
                "custom board needs pin allocation from its selected controller " +
                "and interfaces.");
        var result = new PinAllocationResult();

        // Initialize available pins list
        var availablePins = new List<PinDefinition>(ArduinoUnoPins);

        // Keep D0 and D1 free for USB serial unless a UART is requested
        if (!requests.Any(r => ParseFunction(r.RequiredFunction) == PinFunction.Uart))
        {
            // Skipping D0 and D1 only matters when no request parses to Uart; a single UART
            // request anywhere keeps both pins available to every request.
            var d0 = availablePins.FirstOrDefault(p => p.Name == "D0");
            var d1 = availablePins.FirstOrDefault(p => p.Name == "D1");
            if (d0 != null) availablePins.Remove(d0);
            if (d1 != null) availablePins.Remove(d1);
        }

        // Apply user-reserved pins
        foreach (var reserved in workflow.Spec.ReservedPins)
        {
            // Matching is case-insensitive. Names not in the table, names already removed (D0 when
            // no UART is requested), and duplicates are ignored without a record.
            var p = availablePins.FirstOrDefault(pin => pin.Name.Equals(reserved, StringComparison.OrdinalIgnoreCase));
            if (p != null)
            {
                availablePins.Remove(p);
                result.Allocations[p.Name] = "Reserved (User)";
            }
        }

        // Process requests with a preferred pin first
        var sortedRequests = requests
            .Where(r => !string.IsNullOrEmpty(r.PreferredPin))
            .ToList();
        // The loop runs over a separate list because requests is modified inside it; note this
        // also changes the caller's list.
        foreach (var req in sortedRequests)
        {
            // Any free pin with that name is taken whatever its Capabilities. If the pin is
            // already gone, the request stays in requests and is later allocated by function like
            // the others.
            var targetPin = availablePins.FirstOrDefault(p => p.Name.Equals(req.PreferredPin, StringComparison.OrdinalIgnoreCase));
            if (targetPin != null)
            {
                availablePins.Remove(targetPin);
                result.Allocations[targetPin.Name] = $"{req.ComponentId} ({req.RequiredFunction})";
                requests.Remove(req);
            }
        }

        // Sort remaining requests by criticality (e.g. require specialized functions first)
        var orderedRequests = requests.OrderByDescending(r =>
        {
            // Heuristic: I2C and SPI (exclusive bus functions) are high priority
            var func = ParseFunction(r.RequiredFunction);
            // OrderByDescending is stable, so ties keep input order. For example, [GPIO, I2C, PWM]
            // is processed as I2C (10), PWM (5), then GPIO (1).
            return func switch
            {
                PinFunction.I2c => 10,
                PinFunction.Spi => 9,
                PinFunction.Uart => 8,
                PinFunction.AnalogIn => 7,
                PinFunction.Interrupt => 6,
                PinFunction.Pwm => 5,
                _ => 1
            };
        }).ToList();

        foreach (var req in orderedRequests)
        {
            var func = ParseFunction(req.RequiredFunction);

            if (func == PinFunction.I2c)
            {
                // I2C uses A4 (SDA) and A5 (SCL)
                var a4 = availablePins.FirstOrDefault(p => p.Name == "A4");
                var a5 = availablePins.FirstOrDefault(p => p.Name == "A5");

                // Both bus pins must still be free. After one I2C request takes them, a later I2C
                // request finds A4 gone and is recorded as a conflict.
                if (a4 != null && a5 != null)
                {
                    availablePins.Remove(a4);
                    availablePins.Remove(a5);
                    result.Allocations["A4"] = $"{req.ComponentId} (SDA)";
                    result.Allocations["A5"] = $"{req.ComponentId} (SCL)";
                }
                else
                {
                    result.UnresolvedConflicts.Add($"{req.ComponentId}: Cannot allocate I2C (SDA/SCL already in use)");
                }
            }
            else if (func == PinFunction.Spi)
            {
                // SPI uses D11 (MOSI), D12 (MISO), D13 (SCK)
                var d11 = availablePins.FirstOrDefault(p => p.Name == "D11");
                var d12 = availablePins.FirstOrDefault(p => p.Name == "D12");
                var d13 = availablePins.FirstOrDefault(p => p.Name == "D13");

                // D10 is not part of this group, so it stays free for PWM or GPIO requests.
                if (d11 != null && d12 != null && d13 != null)
                {
                    availablePins.Remove(d11);
                    availablePins.Remove(d12);
                    availablePins.Remove(d13);
                    result.Allocations["D11"] = $"{req.ComponentId} (MOSI)";
                    result.Allocations["D12"] = $"{req.ComponentId} (MISO)";
                    result.Allocations["D13"] = $"{req.ComponentId} (SCK)";
                }
                else
                {
                    result.UnresolvedConflicts.Add($"{req.ComponentId}: Cannot allocate SPI (D11/D12/D13 already in use)");
                }
            }
            else
            {
                // This takes the first free pin in table order. With D0 and D1 held back, a PWM
                // request gets D3 (D2 lacks Pwm), and a GPIO request gets D2.
                var matchingPin = availablePins.FirstOrDefault(p => p.Capabilities.Contains(func));
                if (matchingPin != null)
                {
                    availablePins.Remove(matchingPin);
                    result.Allocations[matchingPin.Name] = $"{req.ComponentId} ({req.RequiredFunction})";
                }
                else
                {
                    // A failed request is only recorded, and the loop continues with the rest.
                    result.UnresolvedConflicts.Add($"{req.ComponentId}: No available pins for function {req.RequiredFunction}");
                }
            }
        }

        // Persist artifacts
        await PersistAllocationAsync(workflow, result);

        // Files and artifacts are written before returning even when conflicts exist, so callers
        // get both the result and the saved report.
        return result;
    }

    private static PinFunction ParseFunction(string funcStr)
    {
        // The case-insensitive match accepts exact enum names such as "gpioinput". Anything else
        // falls through to the substring checks, which are tried in the order I2C, SPI, PWM,
        // Analog, UART.
        if (Enum.TryParse<PinFunction>(funcStr, true, out var func))
            return func;

        // Fallback checks
        if (funcStr.Contains("I2C", StringComparison.OrdinalIgnoreCase)) return PinFunction.I2c;
        if (funcStr.Contains("SPI", StringComparison.OrdinalIgnoreCase)) return PinFunction.Spi;
        if (funcStr.Contains("PWM", StringComparison.OrdinalIgnoreCase)) return PinFunction.Pwm;
        if (funcStr.Contains("Analog", StringComparison.OrdinalIgnoreCase)) return PinFunction.AnalogIn;
        if (funcStr.Contains("UART", StringComparison.OrdinalIgnoreCase)) return PinFunction.Uart;

        // Strings matching nothing, including "GPIO", become GpioOutput, which every pin in the
        // table supports.
        return PinFunction.GpioOutput;
    }

    private static async Task PersistAllocationAsync(
        DesignWorkflow workflow,
        PinAllocationResult result)
    {
        // Without a project path nothing is written and the workflow's artifacts stay unchanged.
        if (string.IsNullOrEmpty(workflow.ProjectPath))
            return;

        // Each workflow gets its own folder, so reruns overwrite only that workflow's files.
        var workflowDir = Path.Combine(
            workflow.ProjectPath,
            ".torlavo",
            "design-workflows",
            workflow.WorkflowId);

        Directory.CreateDirectory(workflowDir);

        // Save JSON
        var jsonPath = Path.Combine(workflowDir, "pin-allocation.json");
        await File.WriteAllTextAsync(
            jsonPath,
            JsonSerializer.Serialize(result, _jsonOptions));

        // Save Markdown table
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# Pin Allocation Report");
        sb.AppendLine();
        sb.AppendLine("## Assigned Pins");
        sb.AppendLine("| Pin | Assigned Component |");
        sb.AppendLine("| --- | --- |");

        // The sort key places D pins first by number and A pins after them at 100 and up. For
        // example, D13 gives 13 and A0 gives 100. Keys always come from the pin table, so the
        // parse succeeds.
        foreach (var kvp in result.Allocations.OrderBy(kvp => kvp.Key.StartsWith('A') ? int.Parse(kvp.Key.AsSpan(1), System.Globalization.CultureInfo.InvariantCulture) + 100 : (kvp.Key.StartsWith('D') ? int.Parse(kvp.Key.AsSpan(1), System.Globalization.CultureInfo.InvariantCulture) : 999)))
        {
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"| {kvp.Key} | {kvp.Value} |");
        }

        // The conflicts section appears only when at least one request failed.
        if (result.UnresolvedConflicts.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Unresolved Conflicts");
            foreach (var conflict in result.UnresolvedConflicts)
            {
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"- {conflict}");
            }
        }

        var mdPath = Path.Combine(workflowDir, "pin-allocation.md");
        await File.WriteAllTextAsync(mdPath, sb.ToString());

        // The artifact list is created on demand, and the Contains checks below keep repeated runs
        // from adding the same full paths twice.
        if (!workflow.Artifacts.ContainsKey(WorkflowStage.PinAllocation))
        {
            workflow.Artifacts[WorkflowStage.PinAllocation] = [];
        }

        if (!workflow.Artifacts[WorkflowStage.PinAllocation].Contains(mdPath))
            workflow.Artifacts[WorkflowStage.PinAllocation].Add(mdPath);
        if (!workflow.Artifacts[WorkflowStage.PinAllocation].Contains(jsonPath))
            workflow.Artifacts[WorkflowStage.PinAllocation].Add(jsonPath);
    }
}
