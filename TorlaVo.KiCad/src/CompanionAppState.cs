/*
 * Declares the states a companion activity can be in, the companion's pages, and the two sources
 * of a library's local usage.
 */
using System.Text.Json;
using TorlaVo.AI;
using TorlaVo.Core;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

public enum CompanionActivityState { Running, Waiting, Completed, Failed, Cancelled, Interrupted }
public enum CompanionPage { Tasks, Projects, Components, Settings }
public enum LibraryLocalUsageSource { SelectedSavedTask, LaunchingEditor }
