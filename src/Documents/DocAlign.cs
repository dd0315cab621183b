/*
 * Names three horizontal alignments: left, center and right.
 */
namespace BOMInventoryClient.Documents;

public enum DocAlign { Left, Center, Right }
