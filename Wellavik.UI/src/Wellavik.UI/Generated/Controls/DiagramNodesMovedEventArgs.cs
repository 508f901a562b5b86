/*
 * Carries, for a move of diagram nodes, each moved node paired with its position before the move.
 */
using System;
using System.Collections.Generic;

namespace Wellavik.UI.Controls
{
	public sealed class DiagramNodesMovedEventArgs : EventArgs
	{
		public DiagramNodesMovedEventArgs(IReadOnlyList<(DiagramNode Node, global::Wellavik.UI.Media.Point Old)> oldPositions)
			=> OldPositions = oldPositions;
		public IReadOnlyList<(DiagramNode Node, global::Wellavik.UI.Media.Point Old)> OldPositions { get; }
	}
}
