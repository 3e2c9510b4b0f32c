-- IMS_Srv export tables: run once in each company database (eurogest...), beside the ERP's own
-- tables (ParamGeral, Clientes, Produtos, Fornece, MovProduto, TabPostal).

-- Settings of the company's export; one row.
CREATE TABLE IMSXPORT_Config (
    CodigoFonteDados varchar(20),
    Pais varchar(5),
    HoraIni varchar(5),
    HoraFim varchar(5),
    DiasCompara int,
    DataControlo varchar(10),
    DataUltimaExportacao varchar(10),
    FTP_Servidor varchar(100),
    FTP_Porta int,
    FTP_Login varchar(50),
    FTP_Password varchar(100),
    FTP_PathRead varchar(255),
    FTP_PathWrite varchar(255),
    FTP_Passivo int,
    jalridor_password text
);

-- Export requests for one date; Processado 1 exported, 2 before DataControlo.
CREATE TABLE IMSXPORT_Pedidos (
    numregisto int identity(1,1),
    data varchar(10),
    Processado int
);

CREATE TABLE IMSXPort_Log (
    numregisto int identity(1,1),
    utilizador varchar(128),
    data varchar(10),
    hora varchar(10),
    evento text
);

-- Filters by level (Patamar) and value (Conteudo); IMSXport_MovProduto also holds Tipo (with its
-- Transaccao), Hora>=, Hora<=, Percentagem, CasasDec and Arredonda.
CREATE TABLE IMSXport_Clientes (
    numregisto int identity(1,1),
    Patamar varchar(50),
    Conteudo varchar(50)
);

CREATE TABLE IMSXport_Produtos (
    numregisto int identity(1,1),
    Patamar varchar(50),
    Conteudo varchar(50)
);

CREATE TABLE IMSXport_MovProduto (
    numregisto int identity(1,1),
    Patamar varchar(50),
    Conteudo varchar(50),
    Transaccao varchar(10)
);

CREATE TABLE IMSXPort_Equivalencias (
    CodigoInterno varchar(15),
    CodigoNacional varchar(15)
);

-- Work tables of one export (ptp, pts) and the movements sent (ptv and its comparison day).
CREATE TABLE IMSXPORT_TransaClientes (
    numregisto int identity(1,1),
    C1 varchar(255),
    C2 varchar(255),
    C3 varchar(255),
    C4 varchar(255),
    C5 varchar(255),
    C6 varchar(255),
    C7 varchar(255),
    C8 varchar(255),
    C9 varchar(255),
    C10 varchar(255),
    C11 varchar(255),
    C12 varchar(255),
    C13 varchar(255),
    C14 varchar(255),
    C15 varchar(255),
    C16 varchar(255),
    C17 varchar(255),
    C18 varchar(255),
    C19 varchar(255),
    C20 varchar(255),
    C21 varchar(255),
    C22 varchar(255),
    C23 varchar(255),
    C24 varchar(255),
    C25 varchar(255),
    C26 varchar(255),
    C27 varchar(255),
    C28 varchar(255),
    C29 varchar(255)
);

CREATE TABLE IMSXPORT_TransaProdutos (
    C1 varchar(255),
    C2 varchar(255),
    C3 varchar(255),
    C4 varchar(255),
    C5 varchar(255),
    C6 varchar(255),
    C7 varchar(255),
    C8 varchar(255),
    C9 varchar(255),
    C10 varchar(255),
    C11 varchar(255),
    C12 varchar(255),
    C13 varchar(255),
    C14 varchar(255),
    C15 varchar(255)
);

CREATE TABLE IMSXPORT_TransaMovProduto (
    numregisto int identity(1,1),
    Data varchar(10),
    Identifica varchar(50),
    Tipo varchar(10),
    C1 varchar(255),
    C2 varchar(255),
    C3 varchar(255),
    C4 varchar(255),
    C5 varchar(255),
    C6 varchar(255),
    C7 varchar(255),
    C8 varchar(255),
    C9 int,
    C10 varchar(255),
    C11 money,
    C12 varchar(255),
    C13 varchar(255),
    C14 varchar(255)
);

CREATE TABLE IMSXPORT_MovProdutoEnviado (
    Data varchar(10),
    Identifica varchar(50),
    C1 varchar(255),
    C2 varchar(255),
    C3 varchar(255),
    C4 varchar(255),
    C5 varchar(255),
    C6 varchar(255),
    C7 varchar(255),
    C8 varchar(255),
    C9 int,
    C10 varchar(255),
    C11 money,
    C12 varchar(255),
    C13 varchar(255),
    C14 varchar(255)
);

CREATE TABLE IMSXPORT_MovProdutoEnviadoN4 (
    Data varchar(10),
    Identifica varchar(50),
    C1 varchar(255),
    C2 varchar(255),
    C3 varchar(255),
    C4 varchar(255),
    C5 varchar(255),
    C6 varchar(255),
    C7 varchar(255),
    C8 varchar(255),
    C9 int,
    C10 varchar(255),
    C11 money,
    C12 varchar(255),
    C13 varchar(255),
    C14 varchar(255)
);
