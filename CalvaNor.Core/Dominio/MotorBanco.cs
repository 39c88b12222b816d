namespace CalvaNor.Core.Dominio;

/// <summary>Motor de banco escolhido na configuração deste computador (banco.json).</summary>
public enum MotorBanco
{
    Sqlite,
    PostgreSql,
}
