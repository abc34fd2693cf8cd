/*
 * Holds an optional date plus a flag; IsAfter uses a lifted comparison, so a null date is never
 * after anything.
 */
using System;

internal readonly record struct DateStamp
{
	private readonly DateOnly? date;
	private readonly bool approximate;

	public DateStamp(DateOnly? date, bool approximate = false)
	{
		this.date = date;
		this.approximate = approximate;
	}

	public bool IsAfter(DateOnly last) => date > last;
}
