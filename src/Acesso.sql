-- Acesso.Library database: the tables, views and procedures that the library calls.
CREATE TABLE dbo.Acessos_Links (
    Id uniqueidentifier NOT NULL,
    Nome nvarchar(50) NOT NULL,
    Protocolo nvarchar(5) NOT NULL,
    Regiao nvarchar(50) NOT NULL,
    Dominio nvarchar(50) NOT NULL,
    Ativo bit NOT NULL,
    CONSTRAINT PK_Acessos_Links PRIMARY KEY (Id),
    CONSTRAINT IX_Acessos_Links_Nome UNIQUE (Nome),
    CONSTRAINT IX_Acessos_Links_Regiao_Dominio UNIQUE (Regiao, Dominio)
)
GO
CREATE TABLE dbo.Acessos_LinksServicos (
    Id uniqueidentifier NOT NULL,
    AcessoLinkId uniqueidentifier NOT NULL,
    Servico nvarchar(255) NOT NULL,
    Aplicacao nvarchar(255) NOT NULL,
    Produto nvarchar(50) NOT NULL,
    CONSTRAINT PK_Acessos_LinksServicos PRIMARY KEY (Id),
    CONSTRAINT FK_Acessos_LinksServicos_Acessos_Links FOREIGN KEY (AcessoLinkId) REFERENCES dbo.Acessos_Links (Id),
    CONSTRAINT IX_Acessos_Links_AcessoLinkId_Produto UNIQUE (AcessoLinkId, Produto)
)
GO
CREATE VIEW dbo.Acessos_Links_View AS
SELECT Id, Nome, Protocolo, Regiao, Dominio, Ativo FROM dbo.Acessos_Links
GO
CREATE VIEW dbo.Acessos_LinksServicos_View AS
SELECT s.Id, s.AcessoLinkId, s.Servico, s.Aplicacao, s.Produto,
    l.Nome AS AcessoLinkNome, l.Protocolo AS AcessoLinkProtocolo, l.Regiao AS AcessoLinkRegiao,
    l.Dominio AS AcessoLinkDominio, l.Ativo AS AcessoLinkAtivo
FROM dbo.Acessos_LinksServicos s INNER JOIN dbo.Acessos_Links l ON l.Id = s.AcessoLinkId
GO
CREATE PROCEDURE dbo.Acessos_Links_Get @Id uniqueidentifier AS
SELECT * FROM dbo.Acessos_Links_View WHERE Id = @Id
GO
CREATE PROCEDURE dbo.Acessos_Links_Add @Id uniqueidentifier, @Nome nvarchar(50), @Protocolo nvarchar(5),
    @Regiao nvarchar(50), @Dominio nvarchar(50), @Ativo bit AS
INSERT INTO dbo.Acessos_Links (Id, Nome, Protocolo, Regiao, Dominio, Ativo)
VALUES (@Id, @Nome, @Protocolo, @Regiao, @Dominio, @Ativo)
GO
CREATE PROCEDURE dbo.Acessos_Links_Update @Id uniqueidentifier, @Nome nvarchar(50), @Protocolo nvarchar(5),
    @Regiao nvarchar(50), @Dominio nvarchar(50), @Ativo bit AS
UPDATE dbo.Acessos_Links SET Nome = @Nome, Protocolo = @Protocolo, Regiao = @Regiao, Dominio = @Dominio, Ativo = @Ativo
WHERE Id = @Id
GO
CREATE PROCEDURE dbo.Acessos_Links_Delete @Id uniqueidentifier AS
DELETE FROM dbo.Acessos_Links WHERE Id = @Id
GO
CREATE PROCEDURE dbo.Acessos_Links_GetListValue AS
SELECT Id, Nome FROM dbo.Acessos_Links ORDER BY Nome
GO
CREATE PROCEDURE dbo.Acessos_LinksServicos_Get @Id uniqueidentifier AS
SELECT * FROM dbo.Acessos_LinksServicos_View WHERE Id = @Id
GO
CREATE PROCEDURE dbo.Acessos_LinksServicos_Add @Id uniqueidentifier, @AcessoLinkId uniqueidentifier,
    @Servico nvarchar(255), @Aplicacao nvarchar(255), @Produto nvarchar(50) AS
INSERT INTO dbo.Acessos_LinksServicos (Id, AcessoLinkId, Servico, Aplicacao, Produto)
VALUES (@Id, @AcessoLinkId, @Servico, @Aplicacao, @Produto)
GO
CREATE PROCEDURE dbo.Acessos_LinksServicos_Update @Id uniqueidentifier, @AcessoLinkId uniqueidentifier,
    @Servico nvarchar(255), @Aplicacao nvarchar(255), @Produto nvarchar(50) AS
UPDATE dbo.Acessos_LinksServicos SET AcessoLinkId = @AcessoLinkId, Servico = @Servico, Aplicacao = @Aplicacao,
    Produto = @Produto WHERE Id = @Id
GO
CREATE PROCEDURE dbo.Acessos_LinksServicos_Delete @Id uniqueidentifier AS
DELETE FROM dbo.Acessos_LinksServicos WHERE Id = @Id
GO
CREATE PROCEDURE dbo.Acessos_LinksServicos_GetListValue @Produto nvarchar(50) AS
SELECT s.Id, l.Nome FROM dbo.Acessos_LinksServicos s INNER JOIN dbo.Acessos_Links l ON l.Id = s.AcessoLinkId
WHERE s.Produto = @Produto ORDER BY l.Nome
GO
