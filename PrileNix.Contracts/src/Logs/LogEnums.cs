/*
 * Enumerations of system log levels, log kinds and the sources an entry comes from.
 */
namespace PrileNix.Contracts.Logs;

public enum SystemLogLevel { Debug, Information, Warning, Error, Critical }

public enum SystemLogKind { Application, Audit, ErrorLog, Operational, Update }

public enum LogSourceKind { Core, Host, Module, Plugin, Http, Tool }
