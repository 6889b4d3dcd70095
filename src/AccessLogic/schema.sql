-- AccessTrack database (SQLite). The data layer creates the database from this file when it does not exist.
-- Tables and columns as the server reads and writes them; the administration tools fill them.

CREATE TABLE Parameters (name TEXT PRIMARY KEY, value TEXT);

CREATE TABLE Devices (
    idDevices TEXT PRIMARY KEY, name TEXT, number INTEGER, serialNumber TEXT, ipAddress TEXT, port INTEGER,
    type TEXT, deviceType TEXT, enable BIT DEFAULT 1, isAccessDevice BIT DEFAULT 1, isTimeDevice BIT DEFAULT 0,
    processMoviments BIT DEFAULT 1, isParkingLotControler BIT DEFAULT 0, manualClosing BIT DEFAULT 0,
    isTimeZoneDevice BIT DEFAULT 0, autenticationType TEXT, getFingerPrints BIT DEFAULT 0, getFaces BIT DEFAULT 0,
    getPalm BIT DEFAULT 0, deleteMovimentsAfterImport BIT DEFAULT 0, supremaMode INTEGER DEFAULT 0, openTime INTEGER DEFAULT 5);

CREATE TABLE Doors (
    idDoors TEXT PRIMARY KEY, idDevices TEXT, doorNumber INTEGER, name TEXT, doorTypeName TEXT,
    relayNumber INTEGER DEFAULT 0, relayDenyNumber INTEGER DEFAULT 0, doorMovimentType TEXT, soundFile TEXT);

CREATE TABLE DevicesTimeZones (idDevices TEXT PRIMARY KEY, idTimeZones TEXT);
CREATE TABLE DevicesRestrictTimezones (idDevices TEXT PRIMARY KEY, idTimeZones TEXT);
CREATE TABLE UsersDevices (idDevices TEXT, idEmployees TEXT);
CREATE TABLE VisitorsDevices (idDevices TEXT, idVisitors TEXT);
CREATE TABLE DevicesTickets (
    idDevices TEXT PRIMARY KEY, printerDriver TEXT, printerNameButton1 TEXT, printerNameButton2 TEXT,
    printerNameButton3 TEXT, templateLocation TEXT);
CREATE TABLE DevicesAlerts (idDevicesAlerts INTEGER PRIMARY KEY, idDevices TEXT, message TEXT, date DATETIME);

CREATE TABLE Groups (idGroups TEXT PRIMARY KEY, name TEXT);
CREATE TABLE VisitorsGroups (idVisitors TEXT, idGroups TEXT);

CREATE TABLE Employees (
    idEmployees TEXT PRIMARY KEY, number INTEGER, name TEXT, devicename TEXT, password TEXT, enable BIT DEFAULT 1,
    hasAccess BIT DEFAULT 1, privilege INTEGER DEFAULT 0, idGroups TEXT, antiPassback BIT DEFAULT 0);
CREATE TABLE EmployeesDependencies (idEmployees TEXT, indexNumber INTEGER, number INTEGER);
CREATE TABLE EmployeesToDelete (number INTEGER);
CREATE TABLE EmployeesToReactivate (number INTEGER);
CREATE TABLE EmployeesAbsences (idEmployees TEXT, startDate DATETIME, endDate DATETIME, vacation BIT DEFAULT 0);
CREATE TABLE Tags (number TEXT, idEmployees TEXT);
CREATE TABLE Cards (idEmployees TEXT, number TEXT, customID INTEGER DEFAULT 0, active BIT DEFAULT 1);
CREATE TABLE FingerPrints (idEmployees TEXT, idVisitors TEXT, fingerIndex INTEGER, template TEXT, password TEXT);
CREATE TABLE Faces (idEmployees TEXT, template TEXT);

CREATE TABLE Visitors (
    idVisitors TEXT PRIMARY KEY, number INTEGER, name TEXT, password TEXT, allowAccess BIT DEFAULT 1,
    enable BIT DEFAULT 1, idVisitorCardRequisition TEXT, idState TEXT, idDocuments TEXT, idUsers TEXT,
    idGroups TEXT, idCardProfile TEXT, createdAt DATETIME, company TEXT, documentNumber TEXT, phone TEXT, email TEXT,
    isTicket BIT DEFAULT 0, badgeNumber INTEGER, printCount INTEGER DEFAULT 0, birthDate DATETIME, address TEXT, zipCode TEXT,
    city TEXT, country TEXT, vehicle TEXT, licensePlate TEXT, host TEXT, department TEXT, reason TEXT, observations TEXT,
    visitDate DATETIME, extra1 TEXT, extra2 TEXT, extra3 TEXT, extra4 TEXT, extra5 TEXT, extra6 TEXT, extra7 TEXT, extra8 TEXT,
    startDate DATETIME, endDate DATETIME, photo TEXT, blacklisted BIT DEFAULT 0);
CREATE TABLE CardRequisition (
    idVisitorCardRequisition TEXT PRIMARY KEY, idVisitors TEXT, cardNumber TEXT, active BIT DEFAULT 1, balance INTEGER);
CREATE TABLE VisitorsPrintTickets (
    idVisitorsPrintTickets TEXT PRIMARY KEY, ticketNumber TEXT, idDevices TEXT, idVisitors TEXT, datePrint DATETIME,
    alreadyEnter BIT DEFAULT 0, alreadyExit BIT DEFAULT 0);
CREATE TABLE VisitorsPrintTicketsLastNumber (ticketNumber TEXT);
CREATE TABLE POSUsers (number INTEGER, name TEXT, card TEXT);

CREATE TABLE TimeZones (idTimeZones TEXT PRIMARY KEY, name TEXT, number INTEGER);
CREATE TABLE TimeZonesBlocks (idTimeZones TEXT, dayOfWeek INTEGER, startHour TEXT, stopHour TEXT);
CREATE TABLE Schedules (
    idEmployees TEXT, idVisitors TEXT, idGroups TEXT, idTimeZones TEXT, idDevices TEXT, startDate DATETIME, endDate DATETIME);
CREATE TABLE Holidays (date DATETIME, name TEXT);

CREATE TABLE Moviments (
    idMoviments TEXT PRIMARY KEY, idEmployees TEXT, idVisitors TEXT, day INTEGER, month INTEGER, year INTEGER,
    date DATETIME, movimentType TEXT, idDevices TEXT, observations TEXT, isManual BIT DEFAULT 0, info TEXT,
    idDoors TEXT, direction TEXT, doorID INTEGER, isPresence BIT DEFAULT 0, isAccess BIT DEFAULT 1,
    isException BIT DEFAULT 0, eventType INTEGER, workCode TEXT, cardNumber TEXT);
CREATE TABLE MovimentsLogs (
    idEmployees TEXT, idVisitors TEXT, date DATETIME, day INTEGER, month INTEGER, year INTEGER, verifyMethod INTEGER,
    idDevices TEXT, idDoors TEXT, doorMovimentType TEXT, cardNumber TEXT);
CREATE TABLE MovimentsFromDevice (
    idDevices TEXT, dwEnrollNumber INTEGER, dwVerifyMode INTEGER, dwInOUTMode INTEGER, dwWorkCode TEXT,
    dwDate DATETIME, doorID TEXT, tnaEvent TEXT, eventType TEXT, imported BIT DEFAULT 0, description TEXT,
    createdAt DATETIME, updatedAt DATETIME);

CREATE TABLE ParkingLots (idParkingLots TEXT PRIMARY KEY, name TEXT, idDevices TEXT, maxCapacity INTEGER, actualOcupation INTEGER DEFAULT 0);
CREATE TABLE Panels (idPanels TEXT PRIMARY KEY, ipAddress TEXT, port INTEGER);
CREATE TABLE ParkingLotsPanels (
    idParkingLots TEXT, idDevices TEXT, idPanels TEXT, state TEXT, infoDisplay TEXT, relayNumber INTEGER DEFAULT 0);

CREATE TABLE Gates (
    idGates TEXT PRIMARY KEY, idDevices TEXT, idDeviceOpen TEXT, relayOpen TEXT, idDeviceClose TEXT, relayClose TEXT,
    openHolidays BIT DEFAULT 0, lastOpen DATETIME, lastClose DATETIME, openTime INTEGER DEFAULT 0,
    openMonday BIT DEFAULT 0, openTuesday BIT DEFAULT 0, openWednesday BIT DEFAULT 0, openThursday BIT DEFAULT 0,
    openFriday BIT DEFAULT 0, openSaturday BIT DEFAULT 0, openSunday BIT DEFAULT 0,
    openGateTimeMonday TEXT DEFAULT '00:00', closeGateTimeMonday TEXT DEFAULT '00:00',
    openGateTimeTuesday TEXT DEFAULT '00:00', closeGateTimeTuesday TEXT DEFAULT '00:00',
    openGateTimeWednesday TEXT DEFAULT '00:00', closeGateTimeWednesday TEXT DEFAULT '00:00',
    openGateTimeThursday TEXT DEFAULT '00:00', closeGateTimeThursday TEXT DEFAULT '00:00',
    openGateTimeFriday TEXT DEFAULT '00:00', closeGateTimeFriday TEXT DEFAULT '00:00',
    openGateTimeSaturday TEXT DEFAULT '00:00', closeGateTimeSaturday TEXT DEFAULT '00:00',
    openGateTimeSunday TEXT DEFAULT '00:00', closeGateTimeSunday TEXT DEFAULT '00:00');
