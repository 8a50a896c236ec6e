-- Bellalio database (MySQL; MariaDB stands in for it). Every table and column the program's SQL uses,
-- and the rows it needs to exist. Safe to run again on a live database: CREATE TABLE IF NOT EXISTS and
-- INSERT IGNORE only. The server runs in UTC (the SQL mixes CURDATE()/NOW() with UTC values).
-- No foreign keys: groups are hard-deleted while empty lists may still name them.

SET NAMES utf8mb4;

CREATE TABLE IF NOT EXISTS versao (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    versaoA VARCHAR(20) NOT NULL,
    versaoB VARCHAR(20) NOT NULL,
    create_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY ix_versao_versaoA (versaoA)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS ddd (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ddd CHAR(2) NOT NULL,
    UNIQUE KEY ux_ddd (ddd)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS municipios (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    nomeMunicipio VARCHAR(100) NOT NULL,
    nomeUf VARCHAR(2) NULL,
    KEY ix_municipios_nome (nomeMunicipio)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS conta (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    cnpj CHAR(14) NOT NULL,
    razaoSocial VARCHAR(50) NULL,
    nomeFantasia VARCHAR(50) NOT NULL,
    municipioId INT NULL,
    email VARCHAR(150) NOT NULL,
    fone VARCHAR(20) NOT NULL,
    senha VARCHAR(255) NOT NULL,
    versaoId INT NOT NULL,
    update_at DATETIME NULL,
    delete_at DATETIME NULL,
    KEY ix_conta_cnpj (cnpj),
    KEY ix_conta_email (email)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS assinaturaStatus (
    id INT NOT NULL PRIMARY KEY,
    assStatus VARCHAR(20) NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- limiteEnvio: sends allowed per subscription (0 = unlimited). disponivel 'S' = listed for purchase.
CREATE TABLE IF NOT EXISTS plano (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    plano VARCHAR(50) NOT NULL,
    descricao VARCHAR(255) NULL,
    valor DECIMAL(10,2) NULL,
    limiteEnvio INT NOT NULL DEFAULT 0,
    disponivel CHAR(1) NOT NULL DEFAULT 'N'
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS assinaturas (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    contaId INT NOT NULL,
    planoId INT NOT NULL,
    assinaturaStatusId INT NOT NULL,
    dataVencimento DATETIME NULL,
    computadorIdentificador CHAR(36) NULL,
    computadorNome VARCHAR(100) NULL,
    nomePersonalizado VARCHAR(100) NULL,
    chaveAcessoInstancia TEXT NULL,
    delete_at DATETIME NULL,
    KEY ix_assinaturas_conta (contaId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS pagamento (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    contaId INT NOT NULL,
    assinaturaId INT NOT NULL,
    planoId INT NOT NULL,
    idPix VARCHAR(128) NOT NULL,
    aberto CHAR(1) NOT NULL DEFAULT 'S',
    dataBaixa DATETIME NULL,
    dataHoraVencimentoCobranca DATETIME NULL,
    create_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY ix_pagamento_conta (contaId, assinaturaId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- One live row per subscription: the names of the five contact parameter columns.
CREATE TABLE IF NOT EXISTS parametros (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    assinaturaId INT NOT NULL,
    parm1 VARCHAR(100) NULL,
    parm2 VARCHAR(100) NULL,
    parm3 VARCHAR(100) NULL,
    parm4 VARCHAR(100) NULL,
    parm5 VARCHAR(100) NULL,
    create_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    update_at DATETIME NULL,
    delete_at DATETIME NULL,
    KEY ix_parametros_assinatura (assinaturaId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS configuracoes (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    contaId INT NOT NULL,
    assinaturaId INT NOT NULL,
    excluirLogs VARCHAR(20) NULL,
    UNIQUE KEY ux_configuracoes (contaId, assinaturaId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS grupo (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    assinaturaId INT NOT NULL,
    nomeGrupo VARCHAR(100) NOT NULL,
    update_at DATETIME NULL,
    KEY ix_grupo_assinatura (assinaturaId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS listaNome (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    contaId INT NOT NULL,
    assinaturaId INT NOT NULL,
    grupoId INT NOT NULL,
    nome VARCHAR(100) NOT NULL,
    update_at DATETIME NULL,
    delete_at DATETIME NULL,
    KEY ix_listaNome_assinatura (assinaturaId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS lista (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    grupoId INT NOT NULL,
    listaNomeId INT NULL,
    nomeContato VARCHAR(100) NOT NULL,
    fone VARCHAR(13) NOT NULL,
    dddId INT NULL,
    parm1 VARCHAR(255) NULL,
    parm2 VARCHAR(255) NULL,
    parm3 VARCHAR(255) NULL,
    parm4 VARCHAR(255) NULL,
    parm5 VARCHAR(255) NULL,
    create_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    update_at DATETIME NULL,
    delete_at DATETIME NULL,
    KEY ix_lista_grupo (grupoId),
    KEY ix_lista_listaNome (listaNomeId),
    KEY ix_lista_fone (fone)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Campaigns; their attachments and history are in the "Campaigns" section at the end.
CREATE TABLE IF NOT EXISTS campanha (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    assinaturaId INT NOT NULL,
    nomeCampanha VARCHAR(150) NOT NULL,
    descricao VARCHAR(500) NULL,
    mensagem TEXT NULL,
    create_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    update_at DATETIME NULL,
    delete_at DATETIME NULL,
    KEY ix_campanha_assinatura (assinaturaId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Queue rows (envioStatus 1 pending / 2 sent / 3 failed, enviar 'S'/'N') and quota rows
-- (status RESERVADO / ENVIADA / FALHA) share this table, so both sets of columns default to NULL.
CREATE TABLE IF NOT EXISTS envio (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    contaId INT NOT NULL,
    assinaturaId INT NOT NULL,
    campanhaId INT NULL,
    listaNomeId INT NULL,
    destinatarioDddId INT NULL,
    destinatarioNome VARCHAR(100) NULL,
    destinatarioFone VARCHAR(20) NULL,
    parm1 VARCHAR(255) NULL,
    parm2 VARCHAR(255) NULL,
    parm3 VARCHAR(255) NULL,
    parm4 VARCHAR(255) NULL,
    parm5 VARCHAR(255) NULL,
    envioStatus INT NULL,
    enviar CHAR(1) NULL,
    status VARCHAR(20) NULL,
    mensagemErro TEXT NULL,
    create_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    update_at DATETIME NULL,
    delete_at DATETIME NULL,
    KEY ix_envio_assinatura (contaId, assinaturaId),
    KEY ix_envio_campanha_lista (campanhaId, listaNomeId),
    KEY ix_envio_status (status)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS envioAgendamentos (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    contaId INT NOT NULL,
    assinaturaId INT NOT NULL,
    campanhaId INT NOT NULL,
    listaNomeId INT NOT NULL,
    instancias TEXT NOT NULL,
    janelas TEXT NOT NULL,
    diaSemana INT NOT NULL DEFAULT 0,
    horaInicio DATETIME NOT NULL,
    horaFim DATETIME NOT NULL,
    tempoMedioSegundos INT NOT NULL DEFAULT 0,
    status VARCHAR(20) NOT NULL DEFAULT 'Parado',
    create_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    update_at DATETIME NULL,
    KEY ix_envioAgendamentos_assinatura (contaId, assinaturaId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Outside services. Each row points at a stand-in on this machine (stubs/).
-- cora.ambiente '0' = homologation; apiReference is the API host (token, invoices).
CREATE TABLE IF NOT EXISTS cora (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ambiente CHAR(1) NOT NULL,
    clientId VARCHAR(100) NOT NULL,
    apiReference VARCHAR(255) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS cloudflare (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Endpoint VARCHAR(255) NOT NULL,
    tokenValue VARCHAR(255) NOT NULL,
    accessKeyId VARCHAR(255) NOT NULL DEFAULT '',
    secretAccessKey VARCHAR(255) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS apiWhatsApp (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    url VARCHAR(255) NOT NULL,
    token VARCHAR(255) NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- Rows the code needs.
INSERT IGNORE INTO assinaturaStatus (id, assStatus) VALUES (1, 'ATIVO'), (2, 'SUSPENSO'), (3, 'CANCELADA');

INSERT IGNORE INTO plano (id, plano, descricao, valor, limiteEnvio, disponivel) VALUES
    (1, 'DEMONSTRACAO', 'Demonstração de 3 dias', NULL, 50, 'N'),
    (2, 'MENSAL', 'Plano mensal: 30 dias, até 5000 envios', 49.90, 5000, 'S');

INSERT IGNORE INTO versao (id, versaoA, versaoB, create_at) VALUES (1, '8.4.6.1', '8.4.6', '2025-01-01 00:00:00');

INSERT IGNORE INTO ddd (id, ddd) VALUES
    (1,'11'),(2,'12'),(3,'13'),(4,'14'),(5,'15'),(6,'16'),(7,'17'),(8,'18'),(9,'19'),
    (10,'21'),(11,'22'),(12,'24'),(13,'27'),(14,'28'),
    (15,'31'),(16,'32'),(17,'33'),(18,'34'),(19,'35'),(20,'37'),(21,'38'),
    (22,'41'),(23,'42'),(24,'43'),(25,'44'),(26,'45'),(27,'46'),(28,'47'),(29,'48'),(30,'49'),
    (31,'51'),(32,'53'),(33,'54'),(34,'55'),
    (35,'61'),(36,'62'),(37,'63'),(38,'64'),(39,'65'),(40,'66'),(41,'67'),(42,'68'),(43,'69'),
    (44,'71'),(45,'73'),(46,'74'),(47,'75'),(48,'77'),(49,'79'),
    (50,'81'),(51,'82'),(52,'83'),(53,'84'),(54,'85'),(55,'86'),(56,'87'),(57,'88'),(58,'89'),
    (59,'91'),(60,'92'),(61,'93'),(62,'94'),(63,'95'),(64,'96'),(65,'97'),(66,'98'),(67,'99');

INSERT IGNORE INTO municipios (id, nomeMunicipio, nomeUf) VALUES
    (1, 'SÃO PAULO', 'SP'), (2, 'CAMPINAS', 'SP'), (3, 'RIO DE JANEIRO', 'RJ'), (4, 'BELO HORIZONTE', 'MG'),
    (5, 'CURITIBA', 'PR'), (6, 'PORTO ALEGRE', 'RS'), (7, 'FLORIANÓPOLIS', 'SC'), (8, 'SALVADOR', 'BA'),
    (9, 'RECIFE', 'PE'), (10, 'FORTALEZA', 'CE'), (11, 'BRASÍLIA', 'DF'), (12, 'GOIÂNIA', 'GO'),
    (13, 'MANAUS', 'AM'), (14, 'BELÉM', 'PA'), (15, 'VITÓRIA', 'ES'), (16, 'CAMPO GRANDE', 'MS');

-- Stand-ins: Cora API (stubs, port 8793), WhatsApp code API (port 8792), R2 storage (stubs/r2-storage.js, port 8790).
INSERT IGNORE INTO cora (id, ambiente, clientId, apiReference) VALUES (1, '1', 'bellalio-local', 'http://127.0.0.1:8793');
INSERT IGNORE INTO apiWhatsApp (id, url, token) VALUES (1, 'http://127.0.0.1:8792/send', 'bellalio-whatsapp-local-token');
INSERT IGNORE INTO cloudflare (id, Endpoint, tokenValue, accessKeyId, secretAccessKey) VALUES
    (1, 'http://127.0.0.1:8790', 'bellalio-r2-local-token', '', NULL);

-- ---------------------------------------------------------------------------
-- Campaigns: the attachments CampaignRepository keeps and the execution history
-- CampaignHistoryRepository keeps.
-- ---------------------------------------------------------------------------
CREATE TABLE IF NOT EXISTS campanhaAnexo (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  campanhaId INT NOT NULL,
  anexoId CHAR(32) NOT NULL,
  ordem INT NOT NULL DEFAULT 0,
  tipo INT NOT NULL,
  caminhoArquivo VARCHAR(1024) NULL,
  url VARCHAR(2048) NULL,
  nomeExibicao VARCHAR(1024) NOT NULL DEFAULT '',
  tamanhoBytes BIGINT NULL,
  posicao VARCHAR(45) NULL,
  referencia VARCHAR(255) NULL,
  create_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_campanhaAnexo_campanha (campanhaId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS campanhaHistorico (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  contaId INT NOT NULL,
  assinaturaId INT NOT NULL,
  campanhaId VARCHAR(45) NOT NULL,
  campanhaNome VARCHAR(100) NOT NULL DEFAULT '',
  executadoEm DATETIME NOT NULL,
  total INT NOT NULL DEFAULT 0,
  enviados INT NOT NULL DEFAULT 0,
  falhas INT NOT NULL DEFAULT 0,
  KEY ix_campanhaHistorico_conta (contaId, assinaturaId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
