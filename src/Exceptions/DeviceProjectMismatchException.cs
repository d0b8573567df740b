/*
 * Declares an exception with no members beyond those inherited from Exception.
 */
using System;

namespace DeviceCommunication.Exceptions;

public class DeviceProjectMismatchException : Exception { }
