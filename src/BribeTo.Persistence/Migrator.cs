/*
 * Brings the SQLite schema up to date by replaying numbered SQL scripts. Run opens one connection
 * and makes sure the schema_version table exists. It reads the highest recorded version, then
 * walks the Migrations array in order. For each entry above that version, it runs the script and
 * records the new number in a single transaction. The one row in schema_version is the only state
 * kept between runs, so each script runs once per database and a restart resumes after the last
 * committed step. Scripts 5, 6 and 9 drop tables, discarding whatever rows those tables held when
 * they run.
 */
using Microsoft.Data.Sqlite;

namespace BribeTo.Persistence;

/// <summary>Aplica migrações versionadas. Reexecutar o app nunca apaga o banco.</summary>
public sealed class Migrator
{
    /// <summary>Migrações em ordem crescente de versão. Adicionar, nunca editar as já aplicadas.</summary>
    private static readonly (int Version, string Sql)[] Migrations =
    [
        (
            1,
            """
            CREATE TABLE IF NOT EXISTS settings_kv (
                key   TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS schedules (
                id     TEXT PRIMARY KEY,
                name   TEXT NOT NULL,
                active INTEGER NOT NULL,
                json   TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS jobs (
                id          TEXT PRIMARY KEY,
                schedule_id TEXT,
                status      TEXT NOT NULL,
                json        TEXT NOT NULL
            );
            """
        ),
        (
            2,
            """
            -- Cache de aprendizado dos modelos por agente (provedor + modelo). §11.2.1
            CREATE TABLE IF NOT EXISTS template_learning (
                provider    TEXT NOT NULL,
                model       TEXT NOT NULL,
                fingerprint TEXT NOT NULL,
                analyzed_at TEXT NOT NULL,
                learned     TEXT NOT NULL,
                PRIMARY KEY (provider, model)
            );
            """
        ),
        (
            3,
            """
            -- Perfis de pastas (Modelos/Rascunho/Entrega) e configuração dos provedores de IA. §9/§11
            CREATE TABLE IF NOT EXISTS folder_profiles (
                id   TEXT PRIMARY KEY,
                name TEXT NOT NULL,
                json TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS ai_providers (
                type TEXT PRIMARY KEY,
                json TEXT NOT NULL
            );
            """
        ),
        (
            4,
            """
            -- Memória de personalidade por agente (provedor + modelo) e especialidade. §11.2.2
            CREATE TABLE IF NOT EXISTS personality_learning (
                provider   TEXT NOT NULL,
                model      TEXT NOT NULL,
                specialty  TEXT NOT NULL,
                brief      TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                PRIMARY KEY (provider, model, specialty)
            );
            """
        ),
        (
            5,
            """
            -- Pastas e personalidade passam a ser por AGENDAMENTO (§11.1/§11.2.3): as memórias de
            -- modelos e de personalidade ganham schedule_id no PK. Pré-release: recria as tabelas.
            DROP TABLE IF EXISTS template_learning;
            CREATE TABLE template_learning (
                schedule_id TEXT NOT NULL,
                provider    TEXT NOT NULL,
                model       TEXT NOT NULL,
                fingerprint TEXT NOT NULL,
                analyzed_at TEXT NOT NULL,
                learned     TEXT NOT NULL,
                PRIMARY KEY (schedule_id, provider, model)
            );
            DROP TABLE IF EXISTS personality_learning;
            CREATE TABLE personality_learning (
                schedule_id TEXT NOT NULL,
                provider    TEXT NOT NULL,
                model       TEXT NOT NULL,
                specialty   TEXT NOT NULL,
                brief       TEXT NOT NULL,
                updated_at  TEXT NOT NULL,
                PRIMARY KEY (schedule_id, provider, model, specialty)
            );
            """
        ),
        (
            6,
            """
            -- Persona passa a ser por (profissão, fornecedor) — 1 por personalidade, compartilhada entre
            -- agentes daquela profissão no mesmo fornecedor (docs 03-04). Pré-release: recria a tabela.
            DROP TABLE IF EXISTS personality_learning;
            CREATE TABLE personality_learning (
                specialty   TEXT NOT NULL,
                provider    TEXT NOT NULL,
                brief       TEXT NOT NULL,
                version     TEXT NOT NULL,
                updated_at  TEXT NOT NULL,
                PRIMARY KEY (specialty, provider)
            );
            """
        ),
        (
            7,
            """
            -- Memória de contexto por agente (docs 02/05): notas factuais do trabalho recorrente,
            -- alimentadas por auto-notas delta após cada execução.
            CREATE TABLE IF NOT EXISTS context_memory (
                schedule_id TEXT PRIMARY KEY,
                notes       TEXT NOT NULL,
                version     TEXT NOT NULL,
                updated_at  TEXT NOT NULL
            );
            """
        ),
        (
            8,
            """
            -- Registros (logs) estruturados, compartilhados app↔serviço (tela Registros + base p/ Estatísticas).
            -- Métricas de LLM (tokens/latência/status) e retorno do agente truncado para depuração.
            CREATE TABLE IF NOT EXISTS logs (
                id                INTEGER PRIMARY KEY AUTOINCREMENT,
                timestamp         TEXT NOT NULL,
                level             TEXT NOT NULL,
                provider          TEXT,
                model             TEXT,
                action            TEXT,
                correlation_id    TEXT,
                status_code       INTEGER,
                latency_ms        INTEGER,
                prompt_tokens     INTEGER,
                completion_tokens INTEGER,
                total_tokens      INTEGER,
                message           TEXT NOT NULL,
                detail            TEXT
            );
            CREATE INDEX IF NOT EXISTS ix_logs_timestamp ON logs(timestamp);
            CREATE INDEX IF NOT EXISTS ix_logs_level ON logs(level);
            """
        ),
        (
            9,
            """
            -- Remove a tabela morta de perfis de pastas (FolderProfile foi removido; pastas vivem no Schedule).
            DROP TABLE IF EXISTS folder_profiles;
            """
        ),
        (
            10,
            """
            -- Decisões de lote (mala-direta, PLANO-MALA-DIRETA.md §4.1): perguntas ao usuário (fan-out × único,
            -- volume etc.) com primeiro-a-responder-vence (compare-and-set no status). Compartilhada app↔serviço.
            CREATE TABLE IF NOT EXISTS batch_decisions (
                decision_id   TEXT PRIMARY KEY,
                input_key     TEXT NOT NULL,
                schedule_id   TEXT,
                agent_name    TEXT NOT NULL,
                title         TEXT NOT NULL,
                message       TEXT NOT NULL,
                options_json  TEXT NOT NULL,
                status        TEXT NOT NULL,
                answer_option TEXT,
                answered_by   TEXT,
                created_at    TEXT NOT NULL,
                answered_at   TEXT
            );
            CREATE INDEX IF NOT EXISTS ix_batch_decisions_input ON batch_decisions(input_key);
            CREATE INDEX IF NOT EXISTS ix_batch_decisions_status ON batch_decisions(status);
            """
        ),
        (
            11,
            """
            -- Esquemas de preenchimento elástico (PLANO-PREENCHIMENTO-ELASTICO.md §3): indução de template
            -- por ARQUIVO (SHA-256), compartilhada entre agendamentos/provedores. Arquivo mudou ⇒ reinduz.
            CREATE TABLE IF NOT EXISTS fill_schemas (
                template_sha TEXT PRIMARY KEY,
                provider     TEXT NOT NULL,
                induced_at   TEXT NOT NULL,
                schema_json  TEXT NOT NULL
            );
            """
        ),
        (
            12,
            """
            -- G1 (otimização de tokens): medição de cache e raciocínio por chamada de IA (auditoria de custo).
            -- Colunas nullable: registros antigos ficam NULL, sem quebrar leitura. Rodada 1× (version-gated).
            ALTER TABLE logs ADD COLUMN cache_read_tokens INTEGER;
            ALTER TABLE logs ADD COLUMN cache_write_tokens INTEGER;
            ALTER TABLE logs ADD COLUMN reasoning_tokens INTEGER;
            """
        ),
    ];

    private readonly SqliteConnectionFactory _factory;

    public Migrator(SqliteConnectionFactory factory)
    {
        // A null factory fails here rather than on the first Run.
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>Aplica todas as migrações pendentes. Retorna a versão final do schema.</summary>
    public int Run()
    {
        // One connection serves the whole run and is disposed when Run returns or throws,
        // including after a failed step.
        using var connection = _factory.CreateOpen();
        using (var ensure = connection.CreateCommand())
        {
            // Runs outside any transaction so the version lookup below has a table to read on a
            // brand-new database file; IF NOT EXISTS makes it a no-op on later starts.
            ensure.CommandText = "CREATE TABLE IF NOT EXISTS schema_version (version INTEGER NOT NULL);";
            ensure.ExecuteNonQuery();
        }

        // On an empty schema_version table this is 0, so every migration runs; a database recorded
        // at 10 skips 1 to 10 and only gets 11 and 12.
        var current = GetVersion(connection);

        foreach (var migration in Migrations)
        {
            // Relies on the array being sorted ascending: an entry with a lower number listed
            // after a higher one would be skipped for good once the higher one is recorded. Steps
            // already applied never run again, which is what lets script 12 use ALTER TABLE ADD
            // COLUMN, a statement that fails if the column already exists.
            if (migration.Version <= current)
            {
                continue;
            }

            // Each step gets its own transaction, so a failure in step 7 leaves steps up to 6
            // committed and the recorded version at 6. Disposing the uncommitted transaction rolls
            // back the partial step, and the exception leaves Run.
            using var tx = connection.BeginTransaction();
            using (var step = connection.CreateCommand())
            {
                step.Transaction = tx;
                // A script may hold several statements separated by semicolons; ExecuteNonQuery
                // runs them all in sequence on this one command.
                step.CommandText = migration.Sql;
                step.ExecuteNonQuery();
            }

            // Written in the same transaction as the script, so the schema change and its version
            // number commit together or not at all.
            SetVersion(connection, tx, migration.Version);
            tx.Commit();
            // Tracks the last committed step so the returned value is the final schema version, or
            // the starting one when nothing was pending.
            current = migration.Version;
        }

        // Returns the version even when no step ran, e.g. 12 on a database that is already
        // current.
        return current;
    }

    private static int GetVersion(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // COALESCE turns the NULL that MAX gives on an empty table into 0.
        command.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_version;";
        var value = command.ExecuteScalar();
        // SQLite hands integer results back as long; anything else, such as a null scalar, is
        // treated as version 0.
        return value is long l ? (int)l : 0;
    }

    private static void SetVersion(SqliteConnection connection, SqliteTransaction tx, int version)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        // Clearing the table before inserting keeps it at exactly one row, so MAX in GetVersion
        // reads the value just written.
        command.CommandText = "DELETE FROM schema_version; INSERT INTO schema_version (version) VALUES ($v);";
        command.Parameters.AddWithValue("$v", version);
        command.ExecuteNonQuery();
    }
}
