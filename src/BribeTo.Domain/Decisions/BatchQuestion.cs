using System;
using System.Collections.Generic;

namespace BribeTo.Domain.Decisions;

/// <summary>
/// Pergunta consolidada de um lote. Gerada UMA vez por lote pelo provider configurado
/// (PAGA+IA) ou por um template offline com stats injetados (OFFLINE) — neste caso,
/// ver <see cref="DecisionSource"/>. A UX nunca chama o provider de novo.
/// </summary>
/// <param name="DecisionId">Id único desta decisão; é o anchor da <c>agent_decision</c>.
/// Vai no <c>input_payload_json</c> do schedule ao criar.</param>
/// <param name="InputKey">Chave estável que identifica "o mesmo lote" entre autos (ver
/// <see cref="BatchNaming"/>). Um auto posterior com a mesma InputKey + decisão ainda
/// pendente faz dedup: não cria outra decisão.</param>
/// <param name="ScheduleId">Preenchido pelo processador depois de criar o schedule no
/// /agenda (IScheduleCreator.CreateAndForget). Sinalizável via <c>hasAttention=1</c>.</param>
/// <param name="AgentName">Sem <c>-</c> (VALIDATE_ID) — ver BatchNaming.MakeAgentName.</param>
/// <param name="Title">Pergunta curta, usada como título do schedule e da notification.</param>
/// <param name="Message">Texto explicativo.</param>
/// <param name="Options">Apenas opções válidas. A opção especial "deixar um recado"
/// (texto livre) é uma entrada do chat, não uma opção deste record — escopo 2.1+.</param>
public sealed record BatchQuestion(
    string DecisionId,
    string InputKey,
    string? ScheduleId,
    string AgentName,
    string Title,
    string Message,
    IReadOnlyList<BatchOption> Options);

/// <summary>
/// Registro persistido (<c>agent_decision</c>) de uma pergunta consolidada. Idempotente
/// por <see cref="InputKey"/>: o loop reconcilia (alinha o <c>agent_file</c> do agente
/// àquilo que o contano exige agora) a cada notification de auto, mas só cria um
/// schedule novo se não houver uma decisão pendente já vigente para a mesma InputKey.
/// </summary>
public sealed record BatchDecisionRecord(
    string DecisionId,
    string InputKey,
    string? ScheduleId,
    string AgentName,
    string Title,
    string Message,
    IReadOnlyList<BatchOption> Options,
    BatchDecisionStatus Status,
    string? AnswerOptionId,
    string? AnsweredBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset? AnsweredAt);
