namespace TorlaVo.AI.Models;
