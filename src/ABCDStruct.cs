/*
 * Four public unsigned 32-bit fields, A to D, in one struct.
 */
using System;
using System.Windows;
using System.Security.Cryptography;

internal struct ABCDStruct
{
	public UInt32 A;
	public UInt32 B;
	public UInt32 C;
	public UInt32 D;
}
