using TorlaVo.AI.ChatRuns;

namespace TorlaVo.AI.Persistence;
