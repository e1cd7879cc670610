using System.Collections.Generic;

namespace Lightless.Stalker.Mind;

//the motion the body carries out, its effects, and the line it speaks its answer in if there is one
internal readonly record struct Decision(Motion Motion, IReadOnlyList<Effect> Effects, string OrderReply);
