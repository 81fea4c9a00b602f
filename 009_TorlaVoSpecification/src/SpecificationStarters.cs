/*
 * Builds starter specification snapshots for a fixed set of product types, chosen by a short
 * string id. The id constants, the ordered `All` list of id/title records and the `Create`
 * dispatcher must agree, because each private factory picks its starter record from `All` by
 * position rather than by id. Every factory follows the same order of calls. It creates a
 * `SpecificationStarterBuilder` seeded with that record, the package id, a summary and the
 * optional legacy source, adds blocks, then requirements and interfaces that refer to those
 * blocks, then open questions, and finally calls `Build`.
 */
namespace TorlaVo.Specification;

using TorlaVo.Core.Design.Contracts;

public static class SpecificationStarters
{
	/// <summary>
	/// These ids are matched in `Create` by exact, case-sensitive string equality, so "Smart-Watch"
	/// is rejected. Changing a value changes both the accepted input and the id stored in the
	/// matching `All` record.
	/// </summary>
	public const string Reader = "access-reader";
	public const string Watch = "smart-watch";
	public const string EvCharger = "ev-charger";
	public const string SmokeAlarm = "smoke-alarm";
	public const string Custom = "own-product";

	/// <summary>
	/// Order matters here. `CreateWatch`, `CreateEvCharger` and `CreateSmokeAlarm` read entries 1,
	/// 2 and 3, and `CreateCustom` reads the last entry. Inserting or reordering entries silently
	/// hands a factory the wrong id and title, so the custom starter must stay last. The array is
	/// wrapped read-only, so callers cannot swap entries.
	/// </summary>
	public static IReadOnlyList<SpecificationStarter> All { get; } = Array.AsReadOnly(new SpecificationStarter[]
	{
		new SpecificationStarter(Reader, "RFID and keypad access reader"),
		new SpecificationStarter(Watch, "LTE-M smart watch"),
		new SpecificationStarter(EvCharger, "Outdoor 32 A three-phase EV charger"),
		new SpecificationStarter(SmokeAlarm, "Matter smoke alarm"),
		new SpecificationStarter(Custom, "Your own product idea"),
	});

	/// <summary>
	/// `legacySource` is not inspected here; it is passed unchanged, including when it is null, to
	/// whichever factory handles the id.
	/// </summary>
	public static SpecificationSnapshot Create(string starterId, PackageId packageId, LegacySpecificationSource? legacySource = null)
	{
		// Rejects null as well as empty or whitespace-only ids before dispatch, so the unknown-id
		// branch below only sees non-blank strings.
		ArgumentException.ThrowIfNullOrWhiteSpace(starterId);
		// Any id outside the five constants, such as "access-reader " with a trailing space,
		// reaches the discard arm and throws instead of returning a default snapshot. The reader
		// starter is built by a separate class; the other four ids go to the factories below.
		return starterId switch
		{
			Reader => ReaderSpecification.Create(packageId, legacySource),
			Watch => CreateWatch(packageId, legacySource),
			EvCharger => CreateEvCharger(packageId, legacySource),
			SmokeAlarm => CreateSmokeAlarm(packageId, legacySource),
			Custom => CreateCustom(packageId, legacySource),
			_ => throw new ArgumentException($"Unknown specification starter '{starterId}'.", nameof(starterId)),
		};
	}

	/// <summary>
	/// Leaves almost everything open. It declares a single block with no requirements or
	/// interfaces, and it records the user's input only as three questions.
	/// </summary>
	private static SpecificationSnapshot CreateCustom(PackageId packageId, LegacySpecificationSource? legacySource)
	{
		var list = All;
		// `list[^1]` takes the last starter, which is `Custom` only while that entry stays at the
		// end of `All`.
		var builder = new SpecificationStarterBuilder(list[^1], packageId, "A new product idea. Application, technology, major parts and mechanics remain for the user to describe.", legacySource);
		builder.Block("application", "Application — let's explore your idea", "functional");
		builder.Question("purpose", "Who will use this product, what problem does it solve, and what should a successful day using it look like?");
		builder.Question("technology", "Which processing, sensing, RF, power and connector capabilities are needed? Which major parts are preferred, and which choices should remain open?");
		builder.Question("behavior", "Describe startup, normal use, low-power operation and fault recovery, including measurable acceptance criteria.");
		return builder.Build();
	}

	private static SpecificationSnapshot CreateWatch(PackageId packageId, LegacySpecificationSource? legacySource)
	{
		// `All[1]` must be the watch record. The summary text goes into the builder as written.
		var builder = new SpecificationStarterBuilder(All[1], packageId, "Smart watch with a Nordic LTE-M modem IC, pulse, SpO2 and accelerometer sensors; no screen and one top button.", legacySource);
		// Blocks are declared before any `Require` or `Interface` call because those calls need
		// the returned block handles. The processing block is declared without keeping its handle,
		// so nothing below links to it.
		var radio = builder.Block("radio", "Nordic LTE-M connectivity", "interface");
		var optical = builder.Block("optical", "Pulse and SpO2 sensing", "sensor");
		var motion = builder.Block("motion", "Accelerometer sensing", "sensor");
		var controls = builder.Block("controls", "One top button; no screen", "interface");
		builder.Block("processing", "Sampling and operating-mode control", "processing");
		var power = builder.Block("power", "Battery, charging and power management", "power");
		// Each requirement names its block by handle, not by matching id text, so a requirement
		// and a block can share or differ in id.
		builder.Require("radio", "Use a Nordic LTE-M modem IC, with the exact device to be selected after suitability and availability review.", radio);
		builder.Require("optical", "Provide pulse and SpO2 sensing in a wrist-worn smart watch.", optical);
		builder.Require("motion", "Include accelerometer sensing.", motion);
		builder.Require("controls", "Provide one top button and no screen.", controls);
		// Both interfaces are tied to different blocks, and the battery interface's kind stays
		// "power" while its chemistry is left to the question on the power topic.
		builder.Interface("button", "Top-button input", controls, "input", "digital");
		builder.Interface("battery", "Battery input — chemistry and voltage undecided", power, "power-input", "power");
		// Question ids here reuse some block ids ("power", "optical") and add others ("behavior",
		// "budgets") that have no block of that name.
		builder.Question("power", "Battery chemistry, capacity, replaceability, charging interface, charge protection, runtime target and low-battery shutdown behavior are undecided.");
		builder.Question("optical", "Pulse/SpO2 accuracy, intended wellness or medical use, measurement duty cycle, optical geometry, skin contact, ambient-light rejection, AFE and calibration need review.");
		builder.Question("motion", "Accelerometer range, sample rates, wake-on-motion behavior and motion-artifact handling need agreement.");
		builder.Question("radio", "Nordic device, SIM/eSIM, regional bands, carriers, antenna/body interaction, connectivity duty cycle and retry limits need review.");
		builder.Question("behavior", "Startup, button gestures, sampling, offline storage, transmission, sleep/wake, factory reset and firmware-update behavior need a reviewed state flow.");
		builder.Question("budgets", "Allocate peak and average current, radio bursts, sensor noise, memory, thermal limits and battery-life margins before selecting parts.");
		return builder.Build();
	}

	/// <summary>
	/// Declares six blocks, two requirements, two power interfaces and eight open questions. Most
	/// of the charger's safety and regional detail is recorded as questions rather than
	/// requirements.
	/// </summary>
	private static SpecificationSnapshot CreateEvCharger(PackageId packageId, LegacySpecificationSource? legacySource)
	{
		// `All[2]` must be the EV charger record.
		var builder = new SpecificationStarterBuilder(All[2], packageId, "Outdoor home AC EV charger rated 32 A, three phase, with LTE connectivity using a Nordic LTE-M device; EU/EEA and US from the start.", legacySource);
		// The handle is named `charging` while the block id is "supply". The requirement and both
		// interfaces below attach to this block through the handle.
		var charging = builder.Block("supply", "AC supply and vehicle power path", "power");
		builder.Block("protection", "Protection, isolation and fault monitoring", "protection");
		builder.Block("control", "Vehicle interface and charging control", "control");
		builder.Block("measurement", "Current, voltage and temperature measurement", "sensor");
		var radio = builder.Block("radio", "Nordic LTE-M connectivity", "interface");
		builder.Block("auxiliary", "Auxiliary supply and startup supervision", "power");
		// The requirement id "charging" differs from its block's id "supply"; the link is the
		// `charging` handle passed as the last argument.
		builder.Require("charging", "Provide outdoor home AC vehicle charging with a requested rating of 32 A and three-phase input; resolve regional supply variants before implementation.", charging);
		builder.Require("radio", "Provide LTE connectivity using a Nordic LTE-M device, with the exact device subject to suitability and availability review.", radio);
		// Mains input and vehicle output are both attached to the same supply block and differ
		// only in their direction argument, "power-input" versus "power-output".
		builder.Interface("mains", "AC supply input — regional configuration undecided", charging, "power-input", "power");
		builder.Interface("vehicle", "Vehicle power output — connector variant undecided", charging, "power-output", "power");
		builder.Question("regional-supply", "For EU/EEA and US separately, agree phase configuration, line voltages/frequency, earthing, installation category, service availability, current derating and connector/cable variants. Do not assume the same three-phase home supply in both markets.");
		builder.Question("safety", "Agree electrical safety architecture, isolation boundaries, residual/leakage-current protection, protective-earth supervision, contactor feedback, welded-contact response and independent shutdown responsibilities.");
		builder.Question("scope", "Which power-switching devices, protection devices, terminal blocks, cable assemblies and current paths are on this PCB, on another board or external? Agree serviceability and safe enclosure access.");
		builder.Question("control", "Vehicle signalling, permitted energization sequence, fault latching/reset, interrupted power, lost LTE, update behavior and load-management policy need a reviewed state flow.");
		builder.Question("measurement", "Agree measurement accuracy, isolation, overload detection, temperature sensing, calibration and whether billing-grade metering is in scope.");
		builder.Question("radio", "Nordic device, modem IC versus module, SIM/eSIM, regional carriers/bands, antenna, provisioning and remote-access security need review.");
		builder.Question("outdoor", "UV, rain, condensation, pollution, surge exposure, enclosure ingress target and ambient-temperature derating need installation-specific requirements.");
		builder.Question("budgets", "Establish auxiliary startup/hold-up power, contactor demand, conductor and terminal temperature rise, creepage/clearance evidence and protection coordination before schematic or layout generation.");
		return builder.Build();
	}

	/// <summary>
	/// Declares six blocks, three requirements, two battery interfaces and eight questions. The
	/// unresolved relationship between the two battery sources is captured as an interface pair
	/// plus a dedicated question.
	/// </summary>
	private static SpecificationSnapshot CreateSmokeAlarm(PackageId packageId, LegacySpecificationSource? legacySource)
	{
		// `All[3]` must be the smoke alarm record.
		var builder = new SpecificationStarterBuilder(All[3], packageId, "Matter-enabled fire alarm with a smoke sensor, preferred u-blox IRIS-W10 module, standard 9 V battery plus three AA cells, including battery holders. The relationship between battery sources is undecided.", legacySource);
		// Only the sensor, radio and batteries handles are kept, because only those blocks are
		// referenced by requirements or interfaces. Alarm, control and management are declared
		// without links.
		var sensor = builder.Block("sensor", "Smoke sensing and analog front end", "sensor");
		builder.Block("alarm", "Alarm actuation and supervision", "actuator");
		builder.Block("control", "Detection, self-test and fault control", "control");
		var radio = builder.Block("radio", "Matter connectivity with IRIS-W10 preference", "interface");
		var batteries = builder.Block("batteries", "9 V and three AA batteries with holders", "power");
		builder.Block("management", "Power management and battery monitoring", "power");
		builder.Require("smoke", "Provide a smoke-sensing fire alarm.", sensor);
		builder.Require("matter", "Provide Matter connectivity with the preferred u-blox IRIS-W10 module, subject to device, software, transport and availability review.", radio);
		builder.Require("batteries", "Include a standard 9 V battery and three AA cells, with their battery holders; agree their electrical arrangement and responsibilities before component selection.", batteries);
		// Both battery interfaces attach to the single batteries block, so the builder receives
		// two power inputs on one block rather than separate supplies.
		builder.Interface("nine-volt", "9 V battery holder — source arrangement undecided", batteries, "power-input", "power");
		builder.Interface("aa", "Three AA cell holders — wiring undecided", batteries, "power-input", "power");
		// This question carries the open choice between independent, primary/backup or variant
		// supplies that the interface titles mark as undecided.
		builder.Question("battery-arrangement", "Are the 9 V and three AA cells independent supplies, primary/backup or product variants? Agree chemistry, series/parallel arrangement, replaceability, reverse-polarity protection and how either source can be absent or depleted.");
		builder.Question("lifetime", "Agree service life, standby/alarm/radio duty cycles, low-battery warning interval, required alarm reserve, end-of-life behavior and battery test conditions.");
		builder.Question("matter", "Verify IRIS-W10 hardware/software suitability and supported Matter transport, controller responsibilities, commissioning, credentials, updates and radio certification for both markets.");
		builder.Question("sensing", "Smoke-sensor technology, chamber geometry, contamination compensation, nuisance rejection, AFE noise, calibration and test access need review.");
		builder.Question("safety", "Establish alarm independence from connectivity, fault supervision, self-test, hush/test controls, sounder targets and behavior during processor, radio or power failure.");
		builder.Question("behavior", "Review startup checks, monitoring, smoke detection, alarm, hush, low battery, missing battery, sensor fault, communication loss and end-of-life state transitions.");
		builder.Question("installation", "Agree installation location, environmental limits, enclosure airflow, acoustic openings, battery replacement access, mounting and required interconnected-alarm behavior.");
		builder.Question("budgets", "Allocate sensing and radio average current, alarm peak current, conversion loss, battery aging/temperature margin and brownout recovery for each proposed battery architecture.");
		return builder.Build();
	}
}
