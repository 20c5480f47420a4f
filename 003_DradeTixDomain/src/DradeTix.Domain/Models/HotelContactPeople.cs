namespace DradeTix.Domain;

/// <summary>Owner or manager of a hotel.</summary>
public sealed record HotelPerson(
    string Name,
    string Role,
    string? Phone = null,
    string? Id = null);
