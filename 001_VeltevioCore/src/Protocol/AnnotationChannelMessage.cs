/*
 * Immutable records carry an annotation action and its stroke geometry.
 */
namespace Veltevio.Core.Protocol;

public sealed record AnnotationStrokePoint(double X, double Y);

/// <summary>
/// Only Action is required; every other member has a default.
/// </summary>
public sealed record AnnotationChannelMessage(
    string Action,
    int MonitorIndex = 0,
    string ColorHex = "#F38B00",
    float Width = 3.5f,
    double X = 0,
    double Y = 0,
    AnnotationStrokePoint[]? Points = null);
