-- Tabelas de referência copiadas por Db.SemearReferencias (INSERT ... SELECT *) para cada banco de empresa.
-- O build gera Data/referencias.db com o comando sqlite3 (alvo GerarReferencias em CalvaNor.Core.csproj).
-- Colunas na mesma ordem das tabelas de Db.cs; Ncms.Busca = descrição em maiúsculas e sem acento.
BEGIN;

-- Municípios: código IBGE oficial de 7 dígitos (as capitais e algumas outras cidades).
CREATE TABLE Municipios (CodIbge TEXT, Nome TEXT, Uf TEXT);
INSERT INTO Municipios VALUES
('1100205','Porto Velho','RO'),
('1200401','Rio Branco','AC'),
('1302603','Manaus','AM'),
('1400100','Boa Vista','RR'),
('1500800','Ananindeua','PA'),
('1501402','Belém','PA'),
('1502400','Castanhal','PA'),
('1504208','Marabá','PA'),
('1505536','Parauapebas','PA'),
('1506807','Santarém','PA'),
('1600303','Macapá','AP'),
('1721000','Palmas','TO'),
('2111300','São Luís','MA'),
('2211001','Teresina','PI'),
('2304400','Fortaleza','CE'),
('2408102','Natal','RN'),
('2507507','João Pessoa','PB'),
('2611606','Recife','PE'),
('2704302','Maceió','AL'),
('2800308','Aracaju','SE'),
('2927408','Salvador','BA'),
('3106200','Belo Horizonte','MG'),
('3205309','Vitória','ES'),
('3304557','Rio de Janeiro','RJ'),
('3509502','Campinas','SP'),
('3518800','Guarulhos','SP'),
('3548500','Santos','SP'),
('3549904','São José dos Campos','SP'),
('3550308','São Paulo','SP'),
('4106902','Curitiba','PR'),
('4205407','Florianópolis','SC'),
('4216602','São José','SC'),
('4314902','Porto Alegre','RS'),
('5002704','Campo Grande','MS'),
('5103403','Cuiabá','MT'),
('5208707','Goiânia','GO'),
('5300108','Brasília','DF');

-- CFOP (Convênio s/nº de 1970, Ajuste SINIEF 07/01): prestações de serviço de transporte e alguns outros.
CREATE TABLE Cfops (Codigo TEXT, Descricao TEXT);
INSERT INTO Cfops VALUES
('1353','Aquisição de serviço de transporte por estabelecimento comercial'),
('5102','Venda de mercadoria adquirida ou recebida de terceiros'),
('5351','Prestação de serviço de transporte para execução de serviço da mesma natureza'),
('5352','Prestação de serviço de transporte a estabelecimento industrial'),
('5353','Prestação de serviço de transporte a estabelecimento comercial'),
('5354','Prestação de serviço de transporte a estabelecimento de prestador de serviço de comunicação'),
('5355','Prestação de serviço de transporte a estabelecimento de geradora ou de distribuidora de energia elétrica'),
('5356','Prestação de serviço de transporte a estabelecimento de produtor rural'),
('5357','Prestação de serviço de transporte a não contribuinte'),
('5359','Prestação de serviço de transporte a contribuinte ou a não contribuinte quando a mercadoria transportada está dispensada de emissão de nota fiscal'),
('5360','Prestação de serviço de transporte a contribuinte substituto em relação ao serviço de transporte'),
('5932','Prestação de serviço de transporte iniciada em unidade da Federação diversa daquela onde inscrito o prestador'),
('6351','Prestação de serviço de transporte para execução de serviço da mesma natureza'),
('6352','Prestação de serviço de transporte a estabelecimento industrial'),
('6353','Prestação de serviço de transporte a estabelecimento comercial'),
('6354','Prestação de serviço de transporte a estabelecimento de prestador de serviço de comunicação'),
('6355','Prestação de serviço de transporte a estabelecimento de geradora ou de distribuidora de energia elétrica'),
('6356','Prestação de serviço de transporte a estabelecimento de produtor rural'),
('6357','Prestação de serviço de transporte a não contribuinte'),
('6359','Prestação de serviço de transporte a contribuinte ou a não contribuinte quando a mercadoria transportada está dispensada de emissão de nota fiscal'),
('6360','Prestação de serviço de transporte a contribuinte substituto em relação ao serviço de transporte'),
('6932','Prestação de serviço de transporte iniciada em unidade da Federação diversa daquela onde inscrito o prestador'),
('7358','Prestação de serviço de transporte');

-- Países (tabela do Banco Central usada na NF-e/CT-e): Brasil e os membros do Mercosul.
CREATE TABLE Paises (Codigo TEXT, Nome TEXT);
INSERT INTO Paises VALUES
('0639','ARGENTINA'),
('0973','BOLIVIA'),
('1058','BRASIL'),
('5860','PARAGUAI'),
('8451','URUGUAI'),
('8508','VENEZUELA');

-- Unidades de medida oferecidas na tela do CT-e (cUnid 00 a 04 do CT-e).
CREATE TABLE Unidades (Sigla TEXT, Descricao TEXT);
INSERT INTO Unidades VALUES
('KG','Quilograma'),
('LITROS','Litros'),
('M3','Metro cúbico'),
('TON','Tonelada'),
('UNIDADE','Unidade');

-- NCM (código de 8 dígitos sem pontos).
CREATE TABLE Ncms (Codigo TEXT, Descricao TEXT, Busca TEXT);
INSERT INTO Ncms VALUES
('02013000','Carnes de animais da espécie bovina, frescas ou refrigeradas - Desossadas','CARNES DE ANIMAIS DA ESPECIE BOVINA, FRESCAS OU REFRIGERADAS - DESOSSADAS'),
('02023000','Carnes de animais da espécie bovina, congeladas - Desossadas','CARNES DE ANIMAIS DA ESPECIE BOVINA, CONGELADAS - DESOSSADAS'),
('10059010','Milho - Outros - Em grão','MILHO - OUTROS - EM GRAO'),
('12019000','Soja, mesmo triturada - Outros','SOJA, MESMO TRITURADA - OUTROS'),
('26011100','Minérios de ferro e seus concentrados - Não aglomerados','MINERIOS DE FERRO E SEUS CONCENTRADOS - NAO AGLOMERADOS');

COMMIT;
