namespace PelbeVan.App.ViewModels;

/// <summary>
/// Represents a request from the zoom control to either zoom in or out on the scrolling window
/// </summary>
/// <param name="Factor">The factor by which to multiply the current zoom - bigger than 1 to zoom in, less than 1 to zoom out</param>
/// <param name="Center">The distance from the center of the drawing canvas the request to zoom is being made from</param>
public sealed record ZoomRequest(double Factor, double Center);
