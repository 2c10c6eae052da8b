-- The tables and rows that src/dosikaFunClub/Program.cs reads and writes.
create table userr (id int auto_increment primary key, numberr varchar(20));
create table keywords (id int auto_increment primary key, keyword varchar(50));
create table subkeywords (id int auto_increment primary key, subkeyword varchar(50));
create table negative_words (id int auto_increment primary key, word varchar(50));
create table shortcodes (id int auto_increment primary key, shortcode varchar(20));
create table subscription (kw_id int, user_id int, short_id int, status int);
create table autoreplymessage (kw_id int, scenario varchar(20), type_id int, message varchar(500));
create table dosika_reg (date datetime, shortcode varchar(20), number varchar(20), flag int);
create table ozekimessageout (id int auto_increment primary key, sender varchar(20), receiver varchar(20),
    msg varchar(500), status varchar(20), flag varchar(5), scheduledtime datetime, keyword varchar(50));

insert into keywords (id, keyword) values (1, 'Dosika');
insert into shortcodes (shortcode) values ('+22555');
insert into negative_words (word) values ('stop');
insert into subkeywords (subkeyword) values ('quiz');
insert into autoreplymessage (kw_id, scenario, type_id, message) values
    (1, 'Entry', 1, 'Welcome to the Dosika fun club.'),
    (1, 'Leave', 1, 'You have left the Dosika fun club.'),
    (1, 'participate', 1, 'Dosika question: what is 2+2?'),
    (1, 'participate', 0, 'Quiz question: what is the capital of Kenya?');
