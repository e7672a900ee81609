-- Tables that the SELLERO library reads and writes (SQL Server, T-SQL).

CREATE TABLE dbo.Devices (
    id int NOT NULL PRIMARY KEY
);

-- Trap.WriteSelfInSQL inserts id, device_id and whensend; SELLEROStatus.WriteSelfInSQL then sets the flags.
CREATE TABLE dbo.Traps (
    id int NOT NULL PRIMARY KEY,
    device_id int NOT NULL,
    whensend datetime NOT NULL,
    autoMode bit NULL,
    condOk bit NULL,
    temperatureOk bit NULL,
    haveAlarms bit NULL,
    processorOk bit NULL,
    voltageOk bit NULL,
    connectOk bit NULL,
    haveErrors bit NULL,
    wasConnection bit NULL
);

-- One unit's settings, read by SELLERODataAdapter.FillParametersFromSql.
CREATE TABLE dbo.DevicesStatus (
    device_id int NOT NULL PRIMARY KEY,
    systemNumber int NOT NULL,
    currentTime datetime NOT NULL,
    numOfCond int NOT NULL,
    t1 int NOT NULL,
    t2 int NOT NULL,
    t3 int NOT NULL,
    t4 int NOT NULL,
    t5 int NOT NULL,
    switchPeriod int NOT NULL,
    historyPeriod int NOT NULL,
    switchStartTime int NOT NULL,
    switchEndTime int NOT NULL,
    cond1_mode int NOT NULL,
    cond1_adapter_type int NOT NULL,
    cond2_mode int NOT NULL,
    cond2_adapter_type int NOT NULL,
    cond3_mode int NOT NULL,
    cond3_adapter_type int NOT NULL,
    u_calibration int NOT NULL,
    must_null int NOT NULL
);
