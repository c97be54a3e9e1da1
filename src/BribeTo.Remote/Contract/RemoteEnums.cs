namespace BribeTo.Remote.Contract;

public enum DeviceStatus { Pending, Active, Revoked, Expired }

/// <summary>O que o relay entrega ao PC: um pedido de pareamento ou um comando.</summary>
public enum CommandKind { Pair, Command }

/// <summary>O que o celular recebe no sync: um resultado de comando ou um evento.</summary>
public enum DownKind { Result, Event }

public enum PairSubmitOutcome { Accepted, InvalidCode, Expired }

public enum RemoteEventType { DecisionRequested, DecisionAnswered }

public enum RemoteCommandType { ListSchedules, ListJobs, ListLogs, GetStats, TriggerSchedule, AnswerDecision }
